/*
 * Base for settings that can be rebuilt from a timestamp and a byte payload. Subclasses supply
 * Data to serialise themselves and the protected Data2Object to parse a List<byte>. The public
 * overloads adapt byte arrays and CONFIGURATION objects onto that parser, and Clone round-trips
 * through both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SymeVia
{
    public abstract class CONFIGURATION_SETTINGS
    {
        private DateTime when;
        abstract public byte[] Data { get; }
        abstract protected object Data2Object(DateTime when, List<byte> data);
        public DateTime When
        {
            get
            {
                return when;
            }
        }
        private void Init()
        {
            when = DateTime.Now;
        }
        /// <summary>
        /// Init stamps the current time, which the assignment right after replaces with the
        /// caller's value.
        /// </summary>
        public CONFIGURATION_SETTINGS(DateTime when)
        {
            Init();
            this.when = when;
        }
        public object Data2Object(DateTime when, byte[] data)
        {
            if (data == null)
                return null;
            return Data2Object(when, data.ToList<byte>());
        }
        /// <summary>
        /// Exceptions from the subclass parser are printed and turned into null, so callers see
        /// null both for missing and for unreadable data.
        /// </summary>
        public object Data2Object(CONFIGURATION configuration)
        {
            if (configuration == null || configuration.Data == null)
                return null;
            try
            {
                return Data2Object(configuration.When, configuration.Data);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }
        virtual public bool Valid { get { return true; } }
        /// <summary>
        /// Copies by serialising to Data and parsing it back with the same When.
        /// </summary>
        public object Clone()
        {
            return Data2Object(When, Data);
        }
        virtual public List<CHANGE> Changes()
        {
            return new List<CHANGE>();
        }
        virtual public List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            return new List<CHANGE>();
        }
    }
}
