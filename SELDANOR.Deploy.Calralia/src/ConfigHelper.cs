/*
 * Holds process-wide deployment settings read from the application's appSettings. The download,
 * installation and database folders sit under one work folder, which is taken from config or falls
 * back to the application base directory. Paths and flags are read once, when the type is first
 * used. The exceptions are the installed version, which is read on every access, and the offline
 * zip path, which callers set at run time. Constants supplies fixed file names, component ids and
 * the default transaction timeout.
 */
using System;
using System.Configuration;

namespace SELDANOR.Deploy.Calralia
{
	public static class Configuration
	{
	 private static string workPath = null;
	 public static string WorkPath
	 {
			get
		 {
		  // The first non-blank result is stored, so later changes to the config key are not
		  // picked up.
		  if(!String.IsNullOrWhiteSpace(workPath))
			 return workPath;

		  workPath = ConfigurationManager.AppSettings["APP:workfolder"];
		  if (String.IsNullOrWhiteSpace(workPath))
				workPath = AppDomain.CurrentDomain.BaseDirectory;

		  return workPath;
		 }
	 }

	 public static string DownloadPath { get; private set; }
	 public static string InstallationPath { get; private set; }
	 public static string DatabasePath { get; private set; }
    
	 public static bool IsFakeInstallEnabled { get; private set; }
	 public static bool StopIIS { get; private set; }
	 public static bool UseOldDatabaseDeploy { get; private set; }

	 public static string OfflineZipLocalPath { get; private set; }
   
	 public static bool UseSignalR { get; private set; }

	 static Configuration()
	 {
		// Static field initializers run before this constructor, so workPath is null here and
		// WorkPath resolves it. A work folder W gives W\download, W\installation and W\databases.
		DownloadPath = System.IO.Path.Combine(WorkPath, "download");
		InstallationPath = System.IO.Path.Combine(WorkPath, "installation");
		DatabasePath = System.IO.Path.Combine(WorkPath, "databases");

	  // False is given as the fallback value for each flag, so an absent key leaves the feature
	  // off.
	  IsFakeInstallEnabled = SELDANOR.Common.DataConverter.ToBoolean(ConfigurationManager.AppSettings["DEPLOY:FakeInstall"], false);
	  StopIIS = SELDANOR.Common.DataConverter.ToBoolean(ConfigurationManager.AppSettings["APP:StopIIS"], false);
	  UseOldDatabaseDeploy = SELDANOR.Common.DataConverter.ToBoolean(ConfigurationManager.AppSettings["APP:UseOldDatabaseDeploy"], false);
	   
	  UseSignalR = SELDANOR.Common.DataConverter.ToBoolean(ConfigurationManager.AppSettings["APP:UseSignalR"], false);
	 }

  /// <summary>
  /// This is the only setter exposed for OfflineZipLocalPath. It stays null until a caller sets it.
  /// </summary>
  public static void SetOfflineZipLocalPath(string path)
	 {
		OfflineZipLocalPath = path;
	 }

	 public static string GetInstalledVersion
	 {
			get
		 {
				return ConfigurationManager.AppSettings["APP:InstalledVersion"];
		 }
	 }

	 /// <summary>
	 /// Raises the process-wide transaction timeout ceiling by writing private TransactionManager
	 /// fields through reflection. Marking the cached flag true stops the framework from re-reading
	 /// the ceiling from config. Mono has no cached flag and keeps the ceiling in maxTimeout.
	 /// </summary>
	 public static void SetTransactionTimeout(TimeSpan timeSpan)
	 {
		System.Type t = typeof(System.Transactions.TransactionManager);
		System.Reflection.FieldInfo fi1 = t.GetField("_cachedMaxTimeout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
		System.Reflection.FieldInfo fi2 = t.GetField("_maximumTimeout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) ?? t.GetField("maxTimeout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

		if (fi1 != null) fi1.SetValue(null, true);
		// fi2 has no null check, so a runtime with neither field name throws here, while fi1 is
		// optional.
		fi2.SetValue(null, timeSpan);
	 }
	}

 public static class Constants
 {
	public const string OfflineZipName = "app_offline.zip";
	public const string OfflineHTMName = "app_offline.htm";
	/// <summary>
	/// Static but not const, so callers can change it at run time. It is a number of minutes.
	/// </summary>
	public static int TransactionTimeoutMinutes = 60;

	public const string UpdateEdmxCommand = "UpdateEdmxCommand";
	public const string UpdatedEdmxRelativePath = "updatededmx";
	public const string UpdatedEdmxDLLFileName = "SELDANOR.PM.DAL.Entities.dll";
	public const string ChocoPath = @"C:\ProgramData\chocolatey\bin\choco.exe";

	public static Guid PMComponentId = Guid.Parse("fbf74d18-4455-4b2e-9912-27e135ca1d78");

	public static Guid SaasComponentId = Guid.Parse("ab9d85cf-d399-4914-9c94-376b64068bce");
 }
}
