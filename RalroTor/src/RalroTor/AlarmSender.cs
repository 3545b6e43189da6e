/*
 * Defines the common shape of alarm senders and two senders that write to the database instead of
 * sending anything out. ALARM_SENDER keeps a logger and a configuration for subclasses and funnels
 * their log lines through one helper, and each Send returns a string result rather than throwing.
 * ALARM_SENDER_EVENT records events and ALARM_SENDER_TRACE records trace rows through the Database
 * passed in, and both silently do nothing when that Database is null.
 */
using System;
using System.Diagnostics;
using System.Linq;
using log4net;
using log4net.Core;
using SymeVia;
using System.Security.AccessControl;
using System.Security.Principal;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace RalroTor
{
    public abstract class ALARM_SENDER
    {
        private ILog logger;

        protected CONFIGURATION configuration;

        public abstract string Send(string address, string message, string subject = "");

        /// <summary>
        /// Writes only when a logger exists and the level is enabled, prefixing the sender's
        /// ToString, which for the classes here is the full type name, so a line reads like
        /// RalroTor.ALARM_SENDER_TRACE&gt;Can not add to trace.
        /// </summary>
        protected void Log(Level level, string message, Exception exception = null)
        {
            if (logger != null && logger.Logger.IsEnabledFor(level))
            {
                Type declaringType = logger.GetType();
                string msg = this.ToString() + ">" + message;
                logger.Logger.Log(declaringType, level, msg, exception);
            }
        }

        private void Init()
        {
            logger = null;
            configuration = null;
        }

        public ALARM_SENDER(ILog logger, CONFIGURATION configuration)
        {
            Init();
            this.logger = logger;
            this.configuration = configuration;
        }
    }

    public class ALARM_SENDER_EVENT : ALARM_SENDER
    {
        private Database data;

        private void Init()
        {
            data = null;
        }

        public ALARM_SENDER_EVENT(ILog logger, CONFIGURATION configuration, Database data) : base(logger, configuration)
        {
            Init();
            this.data = data;
        }


        /// <summary>
        /// Builds one EVENT row from the arguments and inserts it; insert failures are logged at
        /// Fatal level and swallowed, so the caller gets no signal.
        /// </summary>
        public void Event(DateTime when, string source, string group, string message, SymeVia.EVENT.TYPE type = SymeVia.EVENT.TYPE.NONE)
        {
            if (data == null)
                return;

            try
            {
                SymeVia.EVENT evt = new SymeVia.EVENT();
                evt.When = when;
                evt.Source = source;
                evt.Group = group;
                evt.Description = message;
                evt.Type = type;
                data.Insert(evt);
            }
            catch (Exception error)
            {
                Log(Level.Fatal, "Can not add to events", error);
            }
        }

        /// <summary>
        /// Sends nothing and reports an empty result; events are recorded through Event instead.
        /// </summary>
        public override string Send(string address, string message, string subject = "")
        {
            return String.Empty;
        }
    }

    public class ALARM_SENDER_TRACE : ALARM_SENDER
    {
        private Database data;

        private void Init()
        {
            data = null;
        }

        public ALARM_SENDER_TRACE(ILog logger, CONFIGURATION configuration, Database data) : base(logger, configuration)
        {
            Init();
            this.data = data;
        }


        public void Trace(string message, SymeVia.TRACE.ACTION action = SymeVia.TRACE.ACTION.NONE)
        {
            if (data == null)
                return;

            try
            {
                data.AddTrace(action, message, "", "");
            }
            catch (Exception error)
            {
                Log(Level.Fatal, "Can not add to trace", error);
            }
        }
        /// <summary>
        /// The action is chosen by the address: one containing @ is traced as SENT_EMAIL, anything
        /// else as ALARM; the stored text is address:message, with the subject passed as the third
        /// argument.
        /// </summary>
        public override string Send(string address, string message, string subject = "")
        {
            if (data == null)
                return String.Empty;

            try
            {
                data.AddTrace(address.Contains("@") ? SymeVia.TRACE.ACTION.SENT_EMAIL : SymeVia.TRACE.ACTION.ALARM, address + ":" + message, subject, "");
                return "Trace added";
            }
            catch (Exception error)
            {
                Log(Level.Fatal, "Can not add to trace", error);
                return error.Message;
            }
        }
    }
}
