/*
 * Builds deployment Component entities from repository rows and attaches their key/value settings.
 * Each call opens a new repository on the inherited admin connection string. The agent-specific
 * GetComponent also carries the installed version and root path and passes the installation id
 * through to the settings lookup. The single-id overload fills only component-level fields.
 */
using SELDANOR.Platform.Entities.Deployment;
using System;
using System.Collections.Generic;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Common;

namespace SELDANOR.Deploy.Calralia
{
  public class ComponentsManager : BaseManager
  {
    public ComponentsManager(SELDANOR.Data.ConnectionData connectionData)
      : base(connectionData)
    {
    }
    public SELDANOR.Platform.Entities.Deployment.Component GetComponent(Guid agentId, Guid componentId, Guid? agentComponentInstallationId = null)
    {
      var dalhelper = new ComponentsRepository(ConnectionString);
      // Looks up the component as installed for this agent. When there is no row, the caller gets
      // null instead of a partial entity.
      var entity = dalhelper.GetComponent(agentId, componentId);
      if (entity == null)
        return null;

      // Name, DeployName and Type come from the nested component row, while the paths and version
      // come from the agent-level row. Type is cast from the stored number to ComponentTypes.
      return new SELDANOR.Platform.Entities.Deployment.Component
      {
        DeployName = entity.Component.DeployName,
        Id = componentId,
        Name = entity.Component.Name,
        Type = (ComponentTypes)entity.Component.Type,
        DeployRelativePath = entity.DeployRelativePath,
        DeployRootPath = entity.DeployRootPath,
        CurrentVersion = entity.Version,
        Settings = this.GetComponentSettings(componentId, agentComponentInstallationId)
      };
    }

    public Dictionary<string, string> GetInstallationComponentSettings(Guid installationComponentId)
    {
      var dalHelper = new InstallationRepository(ConnectionString);
      var res = dalHelper.GetInstallationComponentSettings(installationComponentId);
      var result = new Dictionary<string, string>();
      foreach (var r in res)
      {
        // Blank codes are skipped, and a repeated code keeps the last value seen: rows A=1 then
        // A=2 give A=2.
        if (!string.IsNullOrWhiteSpace(r.Code))
          if (result.ContainsKey(r.Code))
          {
            result[r.Code] = r.Value;
          }
          else
          {
            result.Add(r.Code, r.Value);
          }
      }
      return result;
    }

    /// <summary>
    /// Without an installation id, the repository is asked with null, which
    /// GetComponent(componentId) relies on.
    /// </summary>
    public Dictionary<string, string> GetComponentSettings(Guid componentId, Guid? agentComponentInstallationId = null)
    {
      var dalHelper = new ComponentsRepository(ConnectionString);
      return dalHelper.GetSettings(componentId, agentComponentInstallationId);
    }

    public SELDANOR.Platform.Entities.Deployment.Component GetComponent(Guid componentId)
    {
      var dalHelper = new ComponentsRepository(ConnectionString);
      var entity = dalHelper.GetComponent(componentId);
      if (entity == null)
        return null;

      // DeployRootPath and CurrentVersion are not set here and keep their defaults.
      return new SELDANOR.Platform.Entities.Deployment.Component()
      {
        DeployName = entity.DeployName,
        Id = componentId,
        Name = entity.Name,
        Type = (ComponentTypes)entity.Type,
        DeployRelativePath = entity.DeployRelativePath,
        Settings = this.GetComponentSettings(componentId)
      };
    }
  }
}
