// Stand-in for Unity.log4net's Log4NetExtension: lets the container hand an ILog to every
// constructor that asks for one, from log4net configured by the application's .config (when it
// has a log4net section).
using log4net;
using log4net.Config;
using Unity;
using Unity.Extension;

namespace Unity.log4net
{
    public class Log4NetExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            if (System.Configuration.ConfigurationManager.GetSection("log4net") != null)
            {
                XmlConfigurator.Configure();
            }
            Container.RegisterFactory<ILog>(container => LogManager.GetLogger("DraraRel.WindowsAgent"));
        }
    }
}
