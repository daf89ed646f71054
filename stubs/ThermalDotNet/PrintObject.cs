// Stand-in for the thermal ticket printer: each ticket is appended to a text file named after the printer.
using System;
using System.IO;
using System.Linq;

namespace ThermalDotNet
{
    public class PrintObject
    {
        public enum PrinterType
        {
            USB
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("AccessTrack");
        private readonly PrinterType _type;

        public PrintObject(PrinterType type)
        {
            _type = type;
        }

        public bool printTicketToTicketing(string barcodeValue, string printerDriver, string printerName, string templateLocation)
        {
            try
            {
                string file = new string(printerName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".txt";
                string template = File.ReadAllText(templateLocation);
                File.AppendAllText(file, string.Format("--- {0:yyyy-MM-dd HH:mm:ss} {1} {2}\n{3}\nBARCODE {4}\n", DateTime.Now, _type, printerDriver, template, barcodeValue));
                Log.Info("Ticket " + barcodeValue + " printed to " + Path.GetFullPath(file));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error printing ticket " + barcodeValue + " on printer " + printerName, ex);
                return false;
            }
        }
    }
}
