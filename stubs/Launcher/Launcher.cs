// Stand-in for the host program that starts the download and install assistant (the host can't
// be had here). Given download URLs, each optionally followed by its title, it writes the
// assistant's data file with a new session id, stores that id where the assistant reads it and
// starts the assistant beside it; when the assistant is already running it adds the files to the
// data file and hands each URL to it over its pipe.
//   Launcher.exe [-lang en] [-country us] URL [TITLE] [URL [TITLE]]...
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace Launcher
{
    public static class Program
    {
        // The same places the assistant's CommonUtils names.
        static readonly string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MellaDor\\HPDIA";
        static readonly string DataFile = AppDataFolder + "\\HPDIAData.xml";
        static readonly string UserSettingsKeyPath = Environment.UserName + "\\Software\\MellaDor\\HPDIA";
        const string PipeName = "HPDIAPipe";

        public static int Main(string[] args)
        {
            string lang = "en", country = "us";
            var files = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-lang" && i + 1 < args.Length) lang = args[++i];
                else if (args[i] == "-country" && i + 1 < args.Length) country = args[++i];
                else if (args[i].Contains("://")) files.Add(new KeyValuePair<string, string>(args[i], string.Empty));
                else if (files.Count > 0) files[files.Count - 1] = new KeyValuePair<string, string>(files[files.Count - 1].Key, args[i]);
            }
            if (files.Count == 0)
            {
                Console.Error.WriteLine("usage: Launcher.exe [-lang en] [-country us] URL [TITLE] [URL [TITLE]]...");
                return 2;
            }

            // A connection on the assistant's pipe means it is running; the first URL goes on it.
            NamedPipeClientStream pipe = Connect(500);
            if (pipe != null && File.Exists(DataFile))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(DataFile);
                foreach (var file in files) AddFile(doc, file.Key, file.Value);
                doc.Save(DataFile);
                for (int i = 0; i < files.Count; i++)
                {
                    // One URL per connection: the assistant reads once, then listens afresh, so
                    // the next connection waits until the old listener is gone.
                    if (i > 0)
                    {
                        Thread.Sleep(1000);
                        pipe = Connect(5000);
                    }
                    using (pipe)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(files[i].Key);
                        pipe.Write(bytes, 0, bytes.Length);
                        pipe.Flush();
                    }
                }
                Console.WriteLine("handed " + files.Count + " file(s) to the running assistant");
                return 0;
            }
            if (pipe != null) pipe.Dispose();

            string sessionId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(AppDataFolder);
            XmlDocument data = new XmlDocument();
            XmlElement root = data.CreateElement("HPDIAData");
            data.AppendChild(root);
            XmlElement props = Add(data, root, "Properties", null);
            Add(data, props, "SessionID", sessionId);
            Add(data, props, "Language", lang);
            Add(data, props, "Country", country);
            Add(data, props, "InstallAll", "False");
            Add(data, root, "HPDIAFiles", null);
            foreach (var file in files) AddFile(data, file.Key, file.Value);
            data.Save(DataFile);

            using (RegistryKey key = Registry.Users.CreateSubKey(UserSettingsKeyPath))
            {
                key.SetValue("SessionID", sessionId);
            }

            string assistant = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolutionsFrameworkService.HPDIA.exe");
            Process started = Process.Start(new ProcessStartInfo(assistant) { UseShellExecute = false });
            Console.WriteLine("started the assistant, pid " + started.Id + ", session " + sessionId);
            return 0;
        }

        static void AddFile(XmlDocument doc, string url, string title)
        {
            XmlElement file = Add(doc, (XmlElement)doc.DocumentElement.SelectSingleNode("HPDIAFiles"), "HPDIAFile", null);
            Add(doc, file, "DownloadUrl", url);
            Add(doc, file, "FileTitle", title);
            Add(doc, file, "LaunchPoint", "Launcher");
            Add(doc, file, "CallingProcess", "Launcher");
        }

        static XmlElement Add(XmlDocument doc, XmlElement parent, string name, string text)
        {
            XmlElement element = doc.CreateElement(name);
            if (text != null) element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }

        static NamedPipeClientStream Connect(int timeout)
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            try
            {
                pipe.Connect(timeout);
                return pipe;
            }
            catch (Exception)
            {
                pipe.Dispose();
                return null;
            }
        }
    }
}
