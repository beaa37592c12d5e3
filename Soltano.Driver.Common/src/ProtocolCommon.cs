/*
 * Abstract base for protocols that run over a LinkCommon, holding the log, log mask, configuration
 * map and send and receive timeouts. A null link parent is accepted: it is logged, and LinkParent
 * and LinkId stay null. Subclasses implement Connect with an optional timeout.
 */
using System.Collections.Generic;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Common
{
    public abstract class ProtocolCommon
    {
        protected ISoltanoLog Log { get; set; }
        protected LogCat LogMask { get; set; }
        protected Dictionary<string, string> ConfigData { get; }
        protected int TransmitTimeout { get; set; }
        protected int ReceiveTimeout { get; set; }
        protected LinkCommon LinkParent { get; }
        public string LinkId { get; set; }

        protected ProtocolCommon(LinkCommon linkParent, Dictionary<string, string> configData, ISoltanoLog log, LogCat logMask)
        {
            this.Log = log;
            this.LogMask = logMask;

            if (linkParent != null)
            {
                log.RNeop?.Neop("enter", linkParent.Id ?? "", LogMask);
                LinkParent = linkParent;
                // LinkId takes the link's Id once, at construction; if the link's Id is reassigned
                // later, LinkId keeps the old value.
                LinkId = linkParent.Id;
            }
            else
            {
                log.RDbg?.Dbg("invalid parameter linkParent==null ignored", LogMask);
                LinkParent = null;
                LinkId = null;
            }

            ConfigData = configData;
        }

        public abstract DriverResult Connect(int timeout = 0);
    }
}
