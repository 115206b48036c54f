/*
 * Hosts an IService behind an HttpServer. The constructor reads ./etc/config.xml, with defaults of
 * INFO log level and port 8080, and creates the server on that port. Start runs the service's
 * Start, which receives this object and can reach the server through GetHttpServer, then runs
 * Listen on a background thread. The finalizer calls the service's Stop only if Start assigned a
 * service.
 */
using PlatformNet.Tools;
using PlatformNet.Tools.HttpServer;
using System;
using System.Threading;

namespace PlatformNet.Service
{
    public class ServiceApp : IServiceApp
    {
        private HttpServer httpServer;

        private string configPath;

        private XmlConfigUtil xmlConfig;

        private int port;

        private IService service;

        private Thread httpThread;

        public void Start(IService service)
        {
            this.service = service;
            try
            {
                // The service starts before the HTTP listener; if it throws, the error is logged
                // and passed on, and the listener is never started.
                service.Start(this);
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                throw;
            }
            httpThread = new Thread(new ThreadStart(() =>
            {
                httpServer.Listen();
            }))
            {
                // As a background thread, the listener does not keep the process alive on its own.
                IsBackground = true
            };
            httpThread.Start();
        }


        public HttpServer GetHttpServer()
        {
            return httpServer;
        }

        public ServiceApp()
        {
            Init();
        }

        ~ServiceApp()
        {
            service?.Stop(this);
        }

        private void Init()
        {
            configPath = "./etc/config.xml";
            xmlConfig = new XmlConfigUtil(configPath);

            xmlConfig.WriteDefault("INFO", "log", "level");
            xmlConfig.WriteDefault("8080", "server", "port");
            Logger.SetLevel(xmlConfig.Read("log", "level"));
            // A missing or non-numeric port leaves port at 0, which is still passed to HttpServer.
            int.TryParse(xmlConfig.Read("server", "port"), out port);

            Logger.LogInfo(string.Format("The port of http server is:{0}", port));

            httpServer = new HttpServer(port);

        }

    }
}
