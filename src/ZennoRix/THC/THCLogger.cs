/*
 * Writes a timestamped text log of THC device activity to a Logs folder under the current working
 * directory, keeping up to five generations. The constructor first deletes log files from the
 * working folder itself. It then rotates name.log through name.4log, opens a fresh name.log and
 * writes the header. Each Add method writes a time stamp and one or more lines through the shared
 * writer, and Close ends logging.
 */
using System;
using System.IO;

namespace ZennoRix.THC
{
  /// <summary>
  /// This class provides a logger for debugging the THC device
  /// </summary>
    public class THCLogger
    {
        private const string LogSubFolder = "Logs";
        private const string OldLogPattern = "*.?log";
        private const string CalibrationFooter = "";

        private string LogFolder;
        private string LogDirectory;
        private StreamWriter LogOut = null;
        private FileStream fOut;
        private static DateTime LogTime;

        /// <summary>
        /// Constructor for the log file
        /// </summary>
        /// <param name="FileName">Filename for the log</param>
        /// <param name="aFileHeader">Data header to write to the log first</param>
        public THCLogger(string FileName , string aFileHeader)
        {
            // Any failure while deleting, creating the folder, rotating or opening is swallowed
            // and leaves LogOut null. Later writes then either check for null or are caught, so
            // nothing is logged.
            try
            {
                LogFolder = Environment.CurrentDirectory;
                LogDirectory = Path.Combine(LogFolder, LogSubFolder);
                // These names form the rotation chain, with name.log the newest and name.4log the
                // oldest. For FileName "thc", F1 is Logs/thc.log and F5 is Logs/thc.4log.
                string F1 = Path.Combine(LogDirectory, FileName) + ".log";
                string F2 = Path.Combine(LogDirectory, FileName) + ".1log";
                string F3 = Path.Combine(LogDirectory, FileName) + ".2log";
                string F4 = Path.Combine(LogDirectory, FileName) + ".3log";
                string F5 = Path.Combine(LogDirectory, FileName) + ".4log";

                //
                // remove the logs left in the working folder
                //
                DeleteOldLogs(Path.Combine(LogFolder, FileName));

                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // Rotation runs from oldest to newest because File.Move throws when the target
                // exists. Deleting F5 frees the last slot, and each move then empties the slot the
                // next move fills.
                if (File.Exists(F5))
                {
                    File.Delete(F5);
                }
                if (File.Exists(F4))
                {
                    File.Move(F4, F5);
                }
                if (File.Exists(F3))
                {
                    File.Move(F3, F4);
                }

                if (File.Exists(F2))
                {
                    File.Move(F2, F3);
                }

                if (File.Exists(F1))
                {
                    File.Move(F1, F2);
                }

                // Any earlier name.log was just moved to name.1log, so this starts an empty file.
                // AutoFlush pushes each write to disk at once.
                LogOut = new StreamWriter(F1);
                LogOut.AutoFlush = true;
            }
            catch { }
            LogTime = DateTime.Now;
            AddString(aFileHeader);
        }
        /// <summary>
        /// Delete the log files left in the working folder
        /// </summary>
        /// <param name="a_base">Base path of the old log files</param>
        void DeleteOldLogs(string a_base)
        {
            try
            {
                string F1 = a_base + ".log";
                string F2 = a_base + ".1log";
                string F3 = a_base + ".2log";
                // Both lists are read before anything is deleted. Every file in the working folder
                // matching *.log or OldLogPattern is removed, not only those sharing a_base.
                string[] files = Directory.GetFiles(Environment.CurrentDirectory, "*.log");
                string[] oldfiles = Directory.GetFiles(Environment.CurrentDirectory, OldLogPattern);
                if( File.Exists(F1))
                {
                    File.Delete(F1);

                }
                if( File.Exists(F2))
                {
                    File.Delete(F2);
                }
                if (File.Exists(F3))
                {
                    File.Delete(F3);
                }

                for(int ii = 0; ii < files.Length; ii++)
                {
                    File.Delete(files[ii]);
                }
                for(int ii = 0; ii < oldfiles.Length; ii++)
                {
                    File.Delete(oldfiles[ii]);
                }
            }
            catch { }

        }
        /// <summary>
        /// Only AddString catches exceptions, so the other Add methods should not be called after
        /// Close.
        /// </summary>
        public void Close()
        {
            if (LogOut != null)
            {
                LogOut.Close();
            }
            if (fOut != null)
            {
                fOut.Close();
            }

        }
        /// <summary>
        /// The hh format gives a 12-hour hour with no AM/PM marker, so 14:05:09 is written as
        /// 02:05:09. Write adds no newline, which keeps the stamp and the message on one line.
        /// </summary>
        void WriteTimeStamp()
        {
            if (LogOut != null)
            {
                LogOut.Write(DateTime.Now.ToString("hh:mm:ss") + " "); 
            }
        }
        /// <summary>
        /// Add a string to the log
        /// </summary>
        /// <param name="a_string">String to write</param>
        public void AddString(String a_string)
        {
            WriteTimeStamp();
            try
            {
                // When LogOut is null this throws and the catch discards it.
                LogOut.WriteLine(a_string);
            } catch
            {
            }
        }
        /// <summary>
        /// Add a THC device structure to the log
        /// </summary>
        /// <param name="a_data">THC structure to log</param>
        public void AddTHCData(THCData a_data)
        {
            WriteTimeStamp();
            if( LogOut != null )
            {
                LogOut.WriteLine(string.Format("volt={0},arcok={1},torch={2},move={3},reg={4},raw={5},up={6}, down={7},pierce_over{8}", 
                    a_data.Voltage, 
                    a_data.ArcOK, 
                    a_data.TorchOn, 
                    a_data.MovementEnabled, 
                    a_data.RegulationEnabled, 
                    a_data.raw, 
                    a_data.MoveUP,
                    a_data.MoveDOWN,
                    a_data.PierceOver));
            }
        }
        /// <summary>
        /// With TorchOn true, UseArcOk false and delays 100, 200, 300, the line reads "Enabled ARC
        /// OK Disabled settings:reg_delay=100,arc_ok_fail_delay=200,pierce_delay=300". With
        /// UseArcOk true, the empty text leaves two spaces after Enabled.
        /// </summary>
        public void AddTHCTorch(bool TorchOn, bool UseArcOk, int reg_delay, int arc_ok_fail_delay, int pierce_delay)
        {
            WriteTimeStamp();
            if( LogOut != null)
            {
                LogOut.WriteLine(string.Format("{0} {1} settings:reg_delay={2},arc_ok_fail_delay={3},pierce_delay={4}",
                    (TorchOn ? "Enabled" : "Disabled"), (UseArcOk ? "" : "ARC OK Disabled"), reg_delay, arc_ok_fail_delay, pierce_delay));
            }
        }
        public void AddTHCVoltage(double Voltage, double VoltageMax, double VoltageHyst)
        {
            WriteTimeStamp();
            if( LogOut != null)
            {
                LogOut.WriteLine(string.Format("Voltage Target Setting={0} Max={1} Hyst={2}",   Voltage,VoltageMax, VoltageHyst));
            }
        }
        public void AddTHCCalibration(THCCalibrationData aData)
        {
            WriteTimeStamp();
            if( LogOut != null)
            {
                LogOut.WriteLine("Voltage Sence Resistors Used:");
                LogOut.WriteLine(string.Concat("count=",aData.count.ToString()," which will allow {0:.00} - {1:.00} volts."));
                // aData.rawpoints and aData.results must each hold at least count entries. The .00
                // format gives two decimals with no leading zero, so 0.5 prints as .50.
                for(int ii = 0; ii < aData.count; ii++)
                {
                    LogOut.WriteLine(string.Format("{0} ({1:.00} raw) = {2:.00}",ii, aData.rawpoints[ii], aData.results[ii]));
                }
                LogOut.WriteLine(CalibrationFooter);
            }
        }
    }
}
