using NLog;
using System;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Reaches the workstation agent, an out-of-process COM server, by its ProgID. Both interfaces
    /// are served by the same agent object; null means the agent could not be activated.
    /// </summary>
    public static class Ole32
    {
        static readonly Logger _logger = LogManager.GetLogger("cscrpt-ole32");
        private const string AgentProgId = "MibeRen.Agent.Comm";

        private static object CreateAgent()
        {
            try
            {
                return Microsoft.VisualBasic.Interaction.CreateObject(AgentProgId);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in CreateAgent");
                return null;
            }
        }

        public static IMibeRenAgentComm CreateInstance()
        {
            return CreateAgent() as IMibeRenAgentComm;
        }

        public static IMibeRenAgentCommLegacy CreateInstanceLegacy()
        {
            return CreateAgent() as IMibeRenAgentCommLegacy;
        }
    }
}
