using SELDANOR.APM.Agent.BL.InfoRetrievers;
using SELDANOR.Platform.Entities.Hardware;

namespace SELDANOR.APM.Agent.BL
{
    /// <summary>
    /// Gathers the agent's readings into the entities it reports.
    /// </summary>
    public class AgentManager
    {
        public AgentManager()
        {
        }

        /// <summary>
        /// Reads the host's hardware. Each part is read on its own: one that fails is logged by
        /// the retriever and left null, the others are still filled.
        /// </summary>
        public ServerHardware GetServerHardware()
        {
            var retriever = new HardwareInfoRetriever();
            return new ServerHardware
            {
                OperatingSystem = retriever.GetOperatingSystem(),
                ComputerSystem = retriever.GetComputerSystem(),
                Bios = retriever.GetBios(),
                Processors = retriever.GetProcessors(),
                MotherBoard = retriever.GetMotherBoard(),
                RAM = retriever.GetRAM(),
                PageFile = retriever.GetPageFile(),
                HardDisks = retriever.GetHardDisk(),
                VideoCard = retriever.GetVideoCard(),
                NetworkAdapters = retriever.GetNetworkAdapter()
            };
        }
    }
}
