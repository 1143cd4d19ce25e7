// Stand-in for the maker's message broker client (Braroro.Elvovia.TC.Libs.Messaging, not published):
// the broker server can't be had, so each message is appended as one JSON line to a file named after
// its queue, in the folder that the setting MessageBroker:Path names.
using System;
using System.IO;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker : IDisposable
    {
        string Name { get; set; }

        bool Send(string queue, object message);
    }

    public class FileMessageBroker : IMessageBroker
    {
        private readonly string path;

        public FileMessageBroker(IConfiguration configuration)
        {
            path = configuration["MessageBroker:Path"];
        }

        public string Name { get; set; }

        public bool Send(string queue, object message)
        {
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(path, queue), message.ToJson() + Environment.NewLine);
            return true;
        }

        public void Dispose()
        {
        }
    }
}
