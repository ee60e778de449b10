using System.Numerics;
using System.Windows.Forms;

namespace LanlaTia;

// Ciò che né .NET Framework 4.8 né il pacchetto Polyfill offrono: HighDpiMode e
// Application.SetHighDpiMode (assenti in .NET Framework: non applica nulla e
// restituisce false, come l'API reale quando la modalità non viene impostata) e
// BitOperations.PopCount(uint), che la BitOperations di Polyfill non dichiara.
internal enum HighDpiMode { PerMonitorV2 }

internal static class Net48
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(BitOperations)
    {
        public static int PopCount(uint value)
        {
            int count = 0;
            // Each pass clears the lowest set bit, so the loop runs once per set bit: 0b1011 takes
            // three passes.
            for (; value != 0; value &= value - 1) { count++; }
            return count;
        }
    }
}
