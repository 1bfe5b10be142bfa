/*
 * Writes installation log messages to the deployment database, forwards them to the deploy master
 * service and echoes them to the console when console output is on. It also updates and reads the
 * status of component installation items. One lazily created instance holds the current agent
 * request, which supplies the connection data and skip flag for component logs. Installation logs
 * take their connection data as an argument instead.
 */
using System;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Logger;
using Dal = SELDANOR.Platform.Entities.Deployment;
using Requests = SELDANOR.Platform.Entities.Deployment.Requests;

namespace SELDANOR.Deploy.Calralia
{
	public class InstallLogger
	{
		private static InstallLogger instance;

		public static InstallLogger Instance
		{
			// Created on the first read and reused after that.
			get { return instance ?? (instance = new InstallLogger()); }
		}

		/// <summary>
		/// When this is null, component logs are only echoed to the console and never reach the
		/// database.
		/// </summary>
		public Requests.AgentRequest Request { get; set; }

		private InstallLogger()
		{
		}

		/// <summary>
		/// Add Log to Agent_ComponentInstalationLog by agentComponentInstalationId
		/// </summary>
		/// <param name="agentComponentInstallationId">Id of Agent Component Instalation</param>
		/// <param name="message">Log Message</param>
		/// <param name="logType">Log Type</param>
		/// <param name="tags">Log Tags separated by ';'</param>
		public void AddComponentInstallationLog(Guid agentComponentInstallationId, string message, 
			Dal.InstallLogTypes logType = Dal.InstallLogTypes.Info, string tags = null)
		{
			// Null, empty or whitespace-only messages are dropped before any write.
			if (string.IsNullOrWhiteSpace(message))
				return;

			try
			{
				if (Request != null)
					if (!Request.SkipLogging)
					{
						// The repository returns an installation id, and the master service call
						// is keyed by that id rather than by the component installation id passed
						// in.
						var installationId =
							new InstallationRepository(DatabasesManager.GetAdminConnectionString(Request.ConnectionData)).
								AddComponentLog(agentComponentInstallationId, message, (int) logType, tags);
						DeployMasterServiceCommunicator.AddInstallationLog(installationId, message, (int) logType);
					}

				if (Log.OutputToConsole)
				{
					Console.WriteLine(message);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so logging never throws to callers. A failed
				// database write also skips the service call and the console echo.
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Add Log to Installation_Log by InstallationId
		/// </summary>
		/// <param name="installationId">Installation Id</param>
		/// <param name="message">Log Messge</param>
		/// <param name="logType">Log Type</param>
		/// <param name="tags">Log Tags separated by ';'</param>
		public void AddInstallationLog(Guid installationId, ConnectionData connectionData, string message, 
			Dal.InstallLogTypes logType = Dal.InstallLogTypes.Info, string tags = null)
		{
			if (string.IsNullOrWhiteSpace(message)) 
				return;

			try
			{
				// An empty id or null connection data skips storing and forwarding but still
				// allows the console echo.
				if (installationId != Guid.Empty && connectionData != null)
				{
					new InstallationRepository(DatabasesManager.GetAdminConnectionString(connectionData)).AddInstallationLog(installationId, message,
						(int) logType, tags);
					DeployMasterServiceCommunicator.AddInstallationLog(installationId, message, (int) logType);
				}

				if (Log.OutputToConsole)
				{
					Console.WriteLine(message);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		public void UpdateComponentInstallationItemLog(ConnectionData connectionData, Guid installationComponentItemId, Guid agentInstallationComponentId, Dal.InstallationStatus status, string version)
		{
			var result = new InstallationRepository(DatabasesManager.GetAdminConnectionString(connectionData)).UpdateComponentInstallationItemLog(installationComponentItemId, agentInstallationComponentId, status, version);
			// Status is sent only when the repository returns an updated record. Unlike the
			// logging methods, this method lets exceptions propagate.
			if (result != null)
			{
				DeployMasterServiceConsumer.SendComponentInstalltionItemStatus(result.Id, result.Status, result.Identifier, result.Version);
			}
		}

		public Dal.InstallationStatus GetComponentInstallationItemStatus(ConnectionData connectionData, Guid installationComponentItemsId)
		{
			return new InstallationRepository(DatabasesManager.GetAdminConnectionString(connectionData)).GetComponentInstallationItemStatus(installationComponentItemsId);
		}


		public Guid GetAgentComponentInstallationIdForInstallationComponentItem(ConnectionData connectionData, Guid installationComponentItemsId)
		{
            var connectionString = DatabasesManager.GetAdminConnectionString(connectionData);

            return new InstallationRepository(connectionString).GetAgentComponentInstallationIdForInstallationComponentItem(installationComponentItemsId);
		}

	}
}
