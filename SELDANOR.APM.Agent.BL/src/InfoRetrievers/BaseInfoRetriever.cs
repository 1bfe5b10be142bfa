namespace SELDANOR.APM.Agent.BL.InfoRetrievers
{
	/// <summary>
	/// Common base of the agent's retrievers. Each retriever reads its own source (WMI,
	/// performance counters, event logs) and keeps any state it needs itself.
	/// </summary>
	public abstract class BaseInfoRetriever
	{
	}
}
