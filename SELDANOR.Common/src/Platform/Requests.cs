/*
 * Defines the messages that move between the Deploy Master and its agents, as WCF data contracts
 * in one namespace. AgentRequest holds what every queued request needs: its target agent, its
 * connection data and whether to log. The four classes derived from it add what an install, a
 * configuration install, a start or an uninstall needs. The KnownType list on AgentRequest lets a
 * DataContractSerializer carry any of those four where an AgentRequest is declared.
 * SendCommandRequest and VerifySettingsRequest stand apart from that hierarchy, and
 * AgentRequestResult, which has no contract attributes, pairs a request with its outcome.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SELDANOR.Data;
using SELDANOR.Platform.Entities.SettingsVerification;

namespace SELDANOR.Platform.Entities.Deployment.Requests
{
    /// <summary>
    /// A request the Deploy Master sends to an agent; the agent queues and runs it.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    [KnownType(typeof(InstallRequest))]
    [KnownType(typeof(InstallConfigurationRequest))]
    [KnownType(typeof(StartComponentRequest))]
    [KnownType(typeof(UninstallRequest))]
    public class AgentRequest
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public Guid AgentId { get; set; }
        [DataMember] public ConnectionData ConnectionData { get; set; }
        [DataMember] public bool SkipLogging { get; set; }
    }

    /// <summary>
    /// Each class derived from AgentRequest carries its own DataContract attribute and a KnownType
    /// entry on the base, and a new request type needs both to travel in place of an AgentRequest.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class InstallRequest : AgentRequest
    {
        [DataMember] public Guid AgentComponentInstallationId { get; set; }
        [DataMember] public Guid ComponentId { get; set; }
        [DataMember] public Guid EnvironmentId { get; set; }
        [DataMember] public Guid InstallationComponentItemId { get; set; }
        [DataMember] public ComponentVersion Version { get; set; }
        [DataMember] public List<ComponentVersion> VersionsToInstall { get; set; }
        [DataMember] public Dictionary<string, string> Settings { get; set; }
        [DataMember] public ConnectionData DatabaseToRunConnectionData { get; set; }
        [DataMember] public bool UseDacPac { get; set; }
        [DataMember] public bool SkipVersionTest { get; set; }
    }

    [DataContract(Namespace = "http://services.example")]
    public class InstallConfigurationRequest : AgentRequest
    {
        [DataMember] public Guid AgentComponentInstallationId { get; set; }
        [DataMember] public Guid ComponentId { get; set; }
        [DataMember] public ComponentVersion Version { get; set; }
        [DataMember] public Dictionary<string, string> Settings { get; set; }
    }

    [DataContract(Namespace = "http://services.example")]
    public class StartComponentRequest : AgentRequest
    {
        [DataMember] public Guid AgentComponentInstallationId { get; set; }
        [DataMember] public Guid ComponentId { get; set; }
    }

    [DataContract(Namespace = "http://services.example")]
    public class UninstallRequest : AgentRequest
    {
        [DataMember] public Guid ComponentId { get; set; }
    }

    /// <summary>
    /// Not derived from AgentRequest and not in its KnownType list, so it cannot be sent where an
    /// AgentRequest is declared; it carries its own AgentId and ConnectionData instead.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class SendCommandRequest
    {
        [DataMember] public Guid AgentId { get; set; }
        [DataMember] public Guid BatchId { get; set; }
        [DataMember] public ConnectionData ConnectionData { get; set; }
        [DataMember] public string Command { get; set; }
        [DataMember] public string Data { get; set; }
    }

    [DataContract(Namespace = "http://services.example")]
    public class VerifySettingsRequest
    {
        [DataMember] public ProfileSettingType Type { get; set; }
        [DataMember] public string Value { get; set; }
    }

    /// <summary>
    /// What became of a queued request: finished or not, and the exception that stopped it.
    /// </summary>
    public class AgentRequestResult
    {
        /// <summary>
        /// The request is fixed here and its setter is private, so a result stays tied to one
        /// request while IsFinished and Exception are filled in later; Exception stays null unless
        /// something sets it.
        /// </summary>
        public AgentRequestResult(AgentRequest request)
        {
            Request = request;
        }

        public AgentRequest Request { get; private set; }
        public bool IsFinished { get; set; }
        public Exception Exception { get; set; }
    }

    // Named only by the Deploy Master's contract.
    public class ApplicationInstallRequest { }
    public class ApplyConfigurationRequest { }
}
