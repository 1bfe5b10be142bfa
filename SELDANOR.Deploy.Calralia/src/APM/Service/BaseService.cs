/*
 * Base for service classes that run operation bodies through SimpleCall, which returns results in
 * a Response and turns every exception into a WCF FaultException after handing it to a shared
 * ErrorProcessor.
 */
using SELDANOR.Common;
using SELDANOR.Logger;
using System;
using System.ServiceModel;
using SELDANOR.Web;

namespace SELDANOR.Deploy.Calralia.APM.Service
{
	public abstract class BaseService
	{
        private ErrorProcessor errorProcessor;
        public ErrorProcessor ErrorProcessor
        {
            get
            {
                // Built on first access, then reused.
                if (errorProcessor != null)
                    return errorProcessor;
                else
                    return errorProcessor = new ErrorProcessor();
            }
        }
        
        internal void SimpleCall(Action action)
        {
            SimpleCall<bool>(() => { action(); return true; });
        }

        internal Response<T> SimpleCall<T>(Func<T> action)
        {
            var response = new Response<T>();
            try
            {
                response.Data = action();
            }
            catch (HandledException ex)
            {
                ErrorProcessor.ProcessError<T>(ex);
                // A positive Code becomes the fault code text, for example 12 gives FaultCode
                // "12"; zero or negative codes send only the reason.
                if (ex.Code > 0)
                    throw new FaultException(new FaultReason(ex.Message),
                        new FaultCode(ex.Code.ToString()));

                throw new FaultException(new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                ErrorProcessor.ProcessError<T>(ex);
                // Unexpected exceptions reach the client only as the default error text, never
                // with their own message.
                throw new FaultException(Static.Error_DefaultError);
            }

            return response;
        }

    }
}
