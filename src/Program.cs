using System.ServiceProcess;

namespace CutKeycard
{
    static class Program
    {
        /// <summary>
        /// The service's start. On Mono it is started with mono-service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new CutKeycardService());
        }
    }
}
