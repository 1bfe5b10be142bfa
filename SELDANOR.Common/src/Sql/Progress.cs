namespace SELDANOR.Automation
{
    /// <summary>
    /// A step of a long operation, as reported to the caller's progress callback.
    /// </summary>
    public class Progress
    {
        public Progress(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
