/*
 * Configures log4net from an XML config embedded in the assembly and keeps that document in memory
 * so it can be edited and reapplied. The static constructor loads it, puts the log file under the
 * common application data folder, applies it, then sets appendToFile to true. setloglevel and
 * setConsoleOut each edit the same shared document and call Configure again, so their changes add
 * up.
 */
using System;
using System.Reflection;
using System.Xml;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Config;

namespace DGWStatusAgent
{
    class LogCfg
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly XmlDocument m_configXml;

        static LogCfg()
        {
            if (m_configXml == null)
            {
                // load embedded configuration file
                System.IO.StreamReader inFile = new System.IO.StreamReader(
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "DGWStatusAgent.log.config"));
                m_configXml = new XmlDocument();
                m_configXml.LoadXml(inFile.ReadToEnd());
                // Closing the reader closes the resource stream too.
                inFile.Dispose();

                // overwrite log file path
                XmlNode fileNode = m_configXml.SelectSingleNode("log4net/appender/file");
                // Prefixes the configured file name with the common application data folder and
                // the output directory constant; this runs once, because the static constructor
                // runs once per type.
                fileNode.Attributes[0].Value = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + AgentConstants.DEFAULT_LOG_OUTPUT_DIRECTORY + fileNode.Attributes[0].Value;
                log4net.Config.XmlConfigurator.Configure(m_configXml.DocumentElement);

                // append to the existing log file on later reconfiguration
                fileNode = m_configXml.SelectSingleNode("log4net/appender/appendToFile");
                // Set only after the first Configure, so startup uses the embedded setting while
                // every later reconfiguration appends to the same file.
                fileNode.Attributes[0].Value = "true";
            }
        }

        public static void setloglevel(int loglevel)
        {
            // allow log level change by modifying config file
            XmlNode node = m_configXml.SelectSingleNode("log4net/root/level");
            String levelstr = "";
            // Unknown values log an error and leave levelstr as the empty string, which is still
            // written below.
            switch (loglevel)
            {
                case AgentConstants.LOGLEVEL1:
                    levelstr = "Warn";
                    break;
                case AgentConstants.LOGLEVEL2:
                    levelstr = "Info";
                    break;
                case AgentConstants.LOGLEVEL3:
                    levelstr = "Debug";
                    break;
                default:
                    log.Error("Invalid log level");
                    break;
            }

            // Configure reapplies the whole document, so any Console reference added earlier stays
            // in effect.
            node.Attributes[0].Value = levelstr;
            log4net.Config.XmlConfigurator.Configure(m_configXml.DocumentElement);
        }

        public static void setConsoleOut()
        {
            // allow console output by modifying config file
            XmlNode node = m_configXml.SelectSingleNode(@"log4net/root");
            // Each call adds another appender-ref to the root logger, so repeated calls add
            // repeated references to an appender expected to be named Console in the embedded
            // config.
            XmlNode consoleOutNode = m_configXml.CreateElement("appender-ref");
            XmlAttribute appenderRefName = m_configXml.CreateAttribute("ref");
            appenderRefName.Value = "Console";
            consoleOutNode.Attributes.Append(appenderRefName);

            node.AppendChild(consoleOutNode);
            log4net.Config.XmlConfigurator.Configure(m_configXml.DocumentElement);
        }
    }
}
