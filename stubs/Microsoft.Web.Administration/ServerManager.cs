// Stand-in for IIS (Internet Information Services) and its Microsoft.Web.Administration API,
// for a machine without IIS. Only the members the deployment agent uses are here.
//
// The "server" is one XML file (written with the framework's DataContractSerializer). Separate
// runs, even separate processes, therefore see the same sites, applications and pools:
//   - the file is the value of the environment variable IIS_STATE_FILE, or, when that is unset,
//     "iis-state.xml" in the AppDomain base directory (the folder of the running program);
//   - a missing file is an IIS with no sites and no pools;
//   - new ServerManager() reads the file; CommitChanges() writes the whole configuration back
//     (write to a temporary file, then rename). There is no merge: when two ServerManagers
//     commit, the last one wins;
//   - ApplicationPool.Start()/Stop() act at once, as on IIS, without CommitChanges(): they set
//     the pool's state in the file. The pool must already be committed.
// No process is ever run: a started pool is only a state in the file, and its WorkerProcesses
// collection is always empty. Nothing listens on a site's port either.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    /// <summary>The configuration of the (stand-in) server, read from the state file.</summary>
    public class ServerManager : IDisposable
    {
        private readonly ServerState state;

        public ServerManager()
        {
            state = StateFile.Load();
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(state); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(state.ApplicationPools); }
        }

        public void CommitChanges()
        {
            StateFile.Save(state);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A view over a list of the server's elements (the list is what gets saved).</summary>
    public abstract class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : class
    {
        internal readonly List<T> Items;

        internal ConfigurationElementCollectionBase(List<T> items)
        {
            Items = items;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public void Remove(T element)
        {
            Items.Remove(element);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        private readonly ServerState state;

        internal SiteCollection(ServerState state) : base(state.Sites)
        {
            this.state = state;
        }

        /// <summary>The site of that name (case-insensitive), or null.</summary>
        public Site this[string name]
        {
            get { return Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>A site with an http binding "*:port:" and a root application at physicalPath.</summary>
        public Site Add(string name, string physicalPath, int port)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A site needs a name.", "name");
            if (this[name] != null) throw new InvalidOperationException("Cannot add duplicate collection entry: site '" + name + "'.");
            long id = Items.Count == 0 ? 1 : Items.Max(s => s.Id) + 1;
            var site = new Site(name, id, "*:" + port + ":");
            site.Applications.Add("/", physicalPath);
            Items.Add(site);
            return site;
        }
    }

    [DataContract(Namespace = StateFile.Namespace)]
    public sealed class Site
    {
        [DataMember] private string name;
        [DataMember] private long id;
        [DataMember] private string bindingInformation;
        [DataMember] private List<Application> applications = new List<Application>();

        internal Site(string name, long id, string bindingInformation)
        {
            this.name = name;
            this.id = id;
            this.bindingInformation = bindingInformation;
        }

        public string Name
        {
            get { return name; }
        }

        public long Id
        {
            get { return id; }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(applications); }
        }
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(List<Application> items) : base(items)
        {
        }

        /// <summary>The application at that virtual path (case-insensitive), or null.</summary>
        public Application this[string path]
        {
            get { return Items.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>An application at path ("/..."), in the default pool, with its root directory at physicalPath.</summary>
        public Application Add(string path, string physicalPath)
        {
            if (path == null || !path.StartsWith("/")) throw new ArgumentException("An application path starts with '/'.", "path");
            if (this[path] != null) throw new InvalidOperationException("Cannot add duplicate collection entry: application '" + path + "'.");
            var application = new Application(path, "DefaultAppPool");
            application.VirtualDirectories.Add("/", physicalPath);
            Items.Add(application);
            return application;
        }
    }

    [DataContract(Namespace = StateFile.Namespace)]
    public sealed class Application
    {
        [DataMember] private string path;
        [DataMember] private string applicationPoolName;
        [DataMember] private List<VirtualDirectory> virtualDirectories = new List<VirtualDirectory>();

        internal Application(string path, string applicationPoolName)
        {
            this.path = path;
            this.applicationPoolName = applicationPoolName;
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string ApplicationPoolName
        {
            get { return applicationPoolName; }
            set { applicationPoolName = value; }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(virtualDirectories); }
        }
    }

    public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(List<VirtualDirectory> items) : base(items)
        {
        }

        public VirtualDirectory this[string path]
        {
            get { return Items.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase)); }
        }

        public VirtualDirectory Add(string path, string physicalPath)
        {
            if (this[path] != null) throw new InvalidOperationException("Cannot add duplicate collection entry: virtual directory '" + path + "'.");
            var directory = new VirtualDirectory(path, physicalPath);
            Items.Add(directory);
            return directory;
        }
    }

    [DataContract(Namespace = StateFile.Namespace)]
    public sealed class VirtualDirectory
    {
        [DataMember] private string path;
        [DataMember] private string physicalPath;

        internal VirtualDirectory(string path, string physicalPath)
        {
            this.path = path;
            this.physicalPath = physicalPath;
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string PhysicalPath
        {
            get { return physicalPath; }
            set { physicalPath = value; }
        }
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(List<ApplicationPool> items) : base(items)
        {
        }

        /// <summary>The pool of that name (case-insensitive), or null.</summary>
        public ApplicationPool this[string name]
        {
            get { return Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>A pool with IIS's defaults (v4.0, Integrated, ApplicationPoolIdentity, auto-start).
        /// Like IIS starting an auto-start pool once committed, it reports Started.</summary>
        public ApplicationPool Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A pool needs a name.", "name");
            if (this[name] != null) throw new InvalidOperationException("Cannot add duplicate collection entry: application pool '" + name + "'.");
            var pool = new ApplicationPool(name);
            Items.Add(pool);
            return pool;
        }
    }

    [DataContract(Namespace = StateFile.Namespace)]
    public sealed class ApplicationPool
    {
        [DataMember] private string name;
        [DataMember] private string managedRuntimeVersion = "v4.0";
        [DataMember] private ManagedPipelineMode managedPipelineMode = ManagedPipelineMode.Integrated;
        [DataMember] private bool enable32BitAppOnWin64;
        [DataMember] private ApplicationPoolProcessModel processModel = new ApplicationPoolProcessModel();
        [DataMember] private ObjectState state = ObjectState.Started;

        internal ApplicationPool(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public string ManagedRuntimeVersion
        {
            get { return managedRuntimeVersion; }
            set { managedRuntimeVersion = value; }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return managedPipelineMode; }
            set { managedPipelineMode = value; }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return enable32BitAppOnWin64; }
            set { enable32BitAppOnWin64 = value; }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return processModel; }
        }

        /// <summary>The state as of this ServerManager's reading, or its own Start()/Stop().</summary>
        public ObjectState State
        {
            get { return state; }
        }

        /// <summary>Always empty: the stand-in runs no worker process.</summary>
        public WorkerProcessCollection WorkerProcesses
        {
            get { return new WorkerProcessCollection(); }
        }

        public ObjectState Start()
        {
            return SetState(ObjectState.Started);
        }

        public ObjectState Stop()
        {
            return SetState(ObjectState.Stopped);
        }

        private ObjectState SetState(ObjectState newState)
        {
            // As on IIS, the running server acts at once, and only on a pool it knows (committed).
            StateFile.Update(saved =>
            {
                var pool = new ApplicationPoolCollection(saved.ApplicationPools)[name];
                if (pool == null)
                    throw new InvalidOperationException("The object identifier does not represent a valid object: application pool '" + name + "' is not committed.");
                pool.state = newState;
            });
            state = newState;
            return state;
        }
    }

    [DataContract(Namespace = StateFile.Namespace)]
    public sealed class ApplicationPoolProcessModel
    {
        [DataMember] private ProcessModelIdentityType identityType = ProcessModelIdentityType.ApplicationPoolIdentity;
        [DataMember] private string userName = string.Empty;
        [DataMember] private string password = string.Empty;
        [DataMember] private TimeSpan idleTimeout = TimeSpan.FromMinutes(20);

        internal ApplicationPoolProcessModel()
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            get { return identityType; }
            set { identityType = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        /// <summary>Kept in clear text in the state file (IIS encrypts it).</summary>
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public TimeSpan IdleTimeout
        {
            get { return idleTimeout; }
            set { idleTimeout = value; }
        }
    }

    public sealed class WorkerProcessCollection : ConfigurationElementCollectionBase<WorkerProcess>
    {
        internal WorkerProcessCollection() : base(new List<WorkerProcess>())
        {
        }
    }

    public sealed class WorkerProcess
    {
        private WorkerProcess()
        {
        }

        public int ProcessId { get; private set; }
    }

    [DataContract(Name = "IIS", Namespace = StateFile.Namespace)]
    internal sealed class ServerState
    {
        [DataMember] internal List<Site> Sites = new List<Site>();
        [DataMember] internal List<ApplicationPool> ApplicationPools = new List<ApplicationPool>();
    }

    /// <summary>Reads and writes the state file (see the top of this file).</summary>
    internal static class StateFile
    {
        internal const string Namespace = "urn:iis-stand-in";

        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(ServerState));

        internal static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("IIS_STATE_FILE");
                return string.IsNullOrWhiteSpace(path)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis-state.xml")
                    : Path.GetFullPath(path);
            }
        }

        internal static ServerState Load()
        {
            string path = FilePath;
            if (!File.Exists(path)) return new ServerState();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var state = (ServerState)Serializer.ReadObject(stream);
                if (state.Sites == null) state.Sites = new List<Site>();
                if (state.ApplicationPools == null) state.ApplicationPools = new List<ApplicationPool>();
                return state;
            }
        }

        internal static void Save(ServerState state)
        {
            string path = FilePath;
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // Written beside the file and then renamed over it, so a reader never sees half a file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                Serializer.WriteObject(stream, state);
            }
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }

        internal static void Update(Action<ServerState> change)
        {
            ServerState state = Load();
            change(state);
            Save(state);
        }
    }
}
