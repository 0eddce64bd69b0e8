/*
 * Test fixture that runs a StandInServer on the port taken from the EWSUrl setting and hands out
 * writers connected to it. The assembly attribute turns off parallel test runs, since every
 * instance listens on that one port. The constructor reads the port, creates the temp directory
 * and puts the admin token into ADOperations.tokenMapping, then starts the server. Stop and Start
 * can be called repeatedly around a test step. Dispose stops the server and deletes both
 * directories.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using ExchangeStandIn;
using TORTEZA.ADExchangeManager;
using TORTEZA.Writer.SysWriterCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Office365EWSWriter.Tests
{
    /// <summary>Starts the EWS stand-in with a new store where the settings' EWSUrl points (App.config), and signs the
    /// admin in as a host does.</summary>
    internal sealed class StandInMailbox : IDisposable
    {
        public const string ADMIN = "admin@contoso.com";
        public const string TOKEN = "admin-token";
        /// <summary>
        /// The GUID gives each instance its own store, so tests never see each other's items. The
        /// directory is not created here; Dispose checks for it, and a failed sign-in leaves it
        /// absent.
        /// </summary>
        public readonly string StorePath = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly string TempPath;
        private readonly int m_intPort;
        private StandInServer m_objServer;

        public StandInMailbox()
        {
            m_intPort = new Uri(ConfigurationManager.AppSettings["EWSUrl"]).Port;
            TempPath = Directory.CreateDirectory(StorePath + "-temp").FullName;
            // This token must match the one given to the server in Start. WriterTests overwrites
            // the mapping to make CreateWriter return null.
            ADOperations.tokenMapping[ADMIN] = TOKEN;
            Start();
        }

        public void Start()
        {
            // Every Start builds a new server with the same port and store path, so items written
            // before a Stop are still there afterwards.
            m_objServer = new StandInServer(m_intPort, StorePath, new Dictionary<string, string> { { ADMIN, TOKEN } });
            m_objServer.Start();
        }

        public void Stop()
        {
            m_objServer.Stop();
        }

        public void Dispose()
        {
            Stop();
            if (Directory.Exists(StorePath))
                Directory.Delete(StorePath, true);
            // TempPath is deleted without a check because the constructor always creates it.
            Directory.Delete(TempPath, true);
        }

        public Office365EWSWriter CreateWriter(string p_strImpersonatedUser = null)
        {
            // A non-null user name turns on impersonation while the admin credential signs in.
            // Casting null gives null, so a failed connect reaches the caller as null.
            return (Office365EWSWriter)new Office365EWSFactory().CreateInstance(new CreateMailboxWriterParams
            {
                tempPath = TempPath,
                ISOffice365UserImpersonation = p_strImpersonatedUser != null,
                userInfo = new ExchangeUserCredentials { UserAdmin = new NetworkCredential(ADMIN, "secret"), SamAccountName = p_strImpersonatedUser },
            });
        }

        /// <summary>The directory of a folder path (Mailbox/Inbox) in a mailbox of the store.</summary>
        public string FolderPath(string p_strFolderPath, string p_strMailbox = ADMIN)
        {
            return Path.Combine(StorePath, p_strMailbox, "msgfolderroot", p_strFolderPath);
        }

        public XElement[] Items(string p_strFolderPath, string p_strMailbox = ADMIN)
        {
            string strPath = FolderPath(p_strFolderPath, p_strMailbox);
            if (!Directory.Exists(strPath))
                return new XElement[0];
            // Each stored item is one XML file in its folder's directory. folder.xml holds the
            // folder's own data, such as FolderClass, and is skipped.
            return Directory.GetFiles(strPath, "*.xml").Where(p_strFile => Path.GetFileName(p_strFile) != "folder.xml")
                .Select(XElement.Load).ToArray();
        }
    }
}
