/*
 * Builds an Office 365 EWS mailbox writer from creation parameters. It checks the parameters and
 * constructs the writer around the temporary path. It then authenticates two separate Exchange
 * service connections into the writer's first two thread parameter slots, either as the admin user
 * or with the account name passed as an extra argument. Every failure path is logged through the
 * shared static logger and returns null instead of throwing.
 */
using TORTEZA.Writer.IMailboxWriter;
using TORTEZA.Writer.SysWriterCommon;
using Logger;
using System;
using Microsoft.Exchange.WebServices.Data;

namespace Office365EWSWriter
{
    public class Office365EWSFactory : IMailboxWriterFactory
    {
        #region Instance Fields
        /// <summary>
        /// Shared by all factory instances; the static constructor assigns it before any instance
        /// method can run.
        /// </summary>
        public static ExceptionLogger m_objLogFile;
        #endregion

        #region Object Construction
        public Office365EWSFactory()
        {
        }

        static Office365EWSFactory()
        {
            m_objLogFile = new ExceptionLogger("");
        }
        #endregion

        #region "Public Object Method"

        public override IMailboxWriter CreateInstance(CreateMailboxWriterParams p_objCreateParam)
        {
            Office365EWSWriter m_objOffice365EWSWriter = null;
            try
            {
                // Both checks throw into the catch below, so callers see a null writer rather than
                // an exception.
                if (p_objCreateParam == null)
                    throw new Exception("Null parameter");
                if (string.IsNullOrEmpty(p_objCreateParam.tempPath))
                    throw new Exception("Temporary path for saving pst file is not specified");

                m_objOffice365EWSWriter = new Office365EWSWriter(p_objCreateParam.tempPath);

                // The cast throws if userInfo is not ExchangeUserCredentials; that is also caught
                // and turned into a null result.
                ExchangeUserCredentials m_objCredentials = (ExchangeUserCredentials)p_objCreateParam.userInfo;

                /// Create Service based on user impersonation or not
                if (!p_objCreateParam.ISOffice365UserImpersonation)
                {
                    // Each slot needs its own ThreadParams and its own Authenticate call, so the
                    // two slots end up holding distinct service objects.
                    m_objOffice365EWSWriter.m_objArrParams[0] = new ThreadParams();
                    m_objOffice365EWSWriter.m_objArrParams[1] = new ThreadParams();

                    m_objOffice365EWSWriter.m_objArrParams[0].f_objExchangeService = m_objOffice365EWSWriter.m_objOffice365Engine.Authenticate(
                        m_objCredentials.UserAdmin.UserName, m_objCredentials.UserAdmin.Password, ExchangeVersion.Exchange2013
                    );

                    m_objOffice365EWSWriter.m_objArrParams[1].f_objExchangeService = m_objOffice365EWSWriter.m_objOffice365Engine.Authenticate(
                        m_objCredentials.UserAdmin.UserName, m_objCredentials.UserAdmin.Password, ExchangeVersion.Exchange2013
                    );

                    // Written before the null check, so the account name is logged even when
                    // authentication then fails.
                    m_objLogFile.LogError("[CreateMailboxWriter]", "Authenticate user " + m_objCredentials.UserAdmin.UserName, "");

                    // Both services must exist; if either is null, the whole writer is abandoned.
                    if (m_objOffice365EWSWriter.m_objArrParams[0].f_objExchangeService == null || m_objOffice365EWSWriter.m_objArrParams[1].f_objExchangeService == null)
                    {
                        m_objLogFile.LogError("[CreateMailboxWriter]", "NULL Exchange Web Service", "Failed to authentication user");
                        return null;
                    }

                }
                else
                {
                    m_objOffice365EWSWriter.m_objArrParams[0] = new ThreadParams();
                    m_objOffice365EWSWriter.m_objArrParams[1] = new ThreadParams();

                    // Same as the admin branch, except SamAccountName is passed to Authenticate
                    // and is the name that gets logged.
                    m_objOffice365EWSWriter.m_objArrParams[0].f_objExchangeService = m_objOffice365EWSWriter.m_objOffice365Engine.Authenticate(
                       m_objCredentials.UserAdmin.UserName, m_objCredentials.UserAdmin.Password, ExchangeVersion.Exchange2013, m_objCredentials.SamAccountName
                    );

                    m_objOffice365EWSWriter.m_objArrParams[1].f_objExchangeService = m_objOffice365EWSWriter.m_objOffice365Engine.Authenticate(
                        m_objCredentials.UserAdmin.UserName, m_objCredentials.UserAdmin.Password, ExchangeVersion.Exchange2013, m_objCredentials.SamAccountName
                    );
                    
                    m_objLogFile.LogError("[CreateMailboxWriter]", "Authenticate user " + m_objCredentials.SamAccountName, "");

                    if (m_objOffice365EWSWriter.m_objArrParams[0].f_objExchangeService == null || m_objOffice365EWSWriter.m_objArrParams[1].f_objExchangeService == null)
                    {
                        m_objLogFile.LogError("[CreateMailboxWriter]", "NULL Exchange Web Service", "Failed to authentication user");
                        return null;
                    }
                }

            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("[CreateMailboxWriter]", "NULL Exchange Web Service", Ex);
                // Drops the partly built writer so no half-authenticated instance is returned.
                m_objOffice365EWSWriter = null;
            }

            return m_objOffice365EWSWriter;
        }
        #endregion
    }
}
