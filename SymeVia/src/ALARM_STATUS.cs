/*
 * Describes what an alarm refers to: its kind, the NODE and RECORDING involved, a channel index
 * and an IN or OUT mode, all set together through the single constructor and exposed as public
 * fields.
 */
using System;

namespace SymeVia
{
    // Stato allarmi
    public class ALARM_STATUS {
        /// <summary>
        /// NONE is zero, so a default MODE means no mode.
        /// </summary>
        public enum MODE { NONE = 0, IN, OUT }
        public enum ALARM_TYPE
        { 
	        NONE=0, NO_DATABASE, NO_DATA_GATEWAY, NO_DATA_NODE, BELOW_MINIMUM, ABOVE_MAXIMUM, NAN, NO_POWER, BATTERY_LOW, SYSTEM_OK, SENSOR_ERROR
        };
        public ALARM_TYPE   Type;       /// Tipo di allarme
        public NODE         Node;       /// Nodo collegati
        public RECORDING    Recording;  /// Registratore collegato
        public int          Channel;    /// Indice del canale
        public MODE         Mode;       /// Modalità allarme

        public ALARM_STATUS(ALARM_TYPE t, NODE n, RECORDING r, int c, MODE m) {
            Type = t;
            Node = n;
            Recording = r;
            Channel = c;
            Mode = m;
        }
    }
}
