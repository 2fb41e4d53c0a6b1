/*
 * Gives a line-based request/reply channel to the local TouchpointAnalyticsService over a named
 * pipe of the same name, and can check that Windows service's status. The constructor connects
 * once. SendMessage writes one line and blocks for one reply line, so it works only when
 * NamePipeConnected is true.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    public class InterProcessCommunication
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InterProcessCommunication));
        private const string ServiceName = "TouchpointAnalyticsService";

        private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", ServiceName, PipeDirection.InOut);
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public bool NamePipeConnected { get; private set; }

        public InterProcessCommunication()
        {
            try
            {
                // The connect waits at most 1000 ms. On timeout or error, the reader and writer
                // stay null and NamePipeConnected stays false.
                _pipe.Connect(1000);
                _reader = new StreamReader(_pipe);
                // AutoFlush sends each line at once. Without it, the reply ReadLine would wait on
                // a message still sitting in the buffer.
                _writer = new StreamWriter(_pipe) { AutoFlush = true };
                NamePipeConnected = true;
            }
            catch (Exception e)
            {
                LOG.Info("Unable to connect to the TA service pipe: " + e.Message);
            }
        }

        public bool IsTAServiceRunning()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                LOG.Info("Unable to ask for the TA service: " + e.Message);
                // A missing service or any failed query counts as not running.
                return false;
            }
        }

        public string SendMessage(string message)
        {
            _writer.WriteLine(message);
            return _reader.ReadLine();
        }
    }
}
