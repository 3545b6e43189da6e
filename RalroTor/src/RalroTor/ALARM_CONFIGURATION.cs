/*
 * Keeps the CONFIGURATION handed to its constructor in a private field; the class has no other
 * members that read or expose it.
 */
using System.Security.Permissions;
using log4net;
using log4net.Core;
using SymeVia;

namespace RalroTor
{
    public class ALARM_CONFIGURATION
    {
        private CONFIGURATION configuration;

        private void Init()
        {
            configuration = null;
        }

        public ALARM_CONFIGURATION(CONFIGURATION configuration)
        {
            Init();
            this.configuration = configuration;
        }
    }
}
