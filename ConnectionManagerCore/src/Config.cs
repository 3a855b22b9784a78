/*
 * Holds the modem's serial-port and connection settings, starting from built-in defaults in the
 * constructor, and stores most of them as key=value lines in service.cfg under the machine-wide
 * application data folder. Load reads that file over the current values, so it should follow
 * construction; if the folder or file is missing, Save writes the current values instead. Save
 * writes every key that Load recognises, so saving and then loading returns the same settings.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;

namespace ConnectionManagerCore
{
    public class Config
    {
        public static string REGISTRY_PATH = @"SOFTWARE\Galrora Electronics\GalroRa Connection Manager";

        public string NetworkAdapter;
        public string PortAlias;
        public int Baudrate;
        public int DataBits;
        public StopBits StopBits;
        public Parity Parity;
        /// <summary>
        /// Load and Save never touch either timeout, so both keep the constructor's values, or
        /// those copied from another instance, unless code sets them directly.
        /// </summary>
        public int ReadTimeout;
        public int WriteTimeout;

        public bool AutoConnect;

        public string LogFile;
        public string CfgFile;
        /// <summary>
        /// These paths are computed once in the default constructor, so changing AppDataFolder
        /// later does not move LogFile, CfgFile or StatisticDbFile, and none of the four is stored
        /// in service.cfg.
        /// </summary>
        public string AppDataFolder;

        public string APN;
        public string UserName;
        public string Password;

        public string StatisticDbFile;

        public bool AutoUpdate;

        public bool UseAutoApn;

        public bool UseStaticIP;

        public Config()
        {
            NetworkAdapter = "IMC Network (ncm2)";
            PortAlias = "IMC Port (USB2)";
            Baudrate = 115200;
            DataBits = 8;
            StopBits = StopBits.One;
            Parity = Parity.None;
            ReadTimeout = 5000;
            WriteTimeout = 1000;

            AutoConnect = true;

            APN = "";
            UserName = "";
            Password = "";

            AutoUpdate = true;
            UseAutoApn = true;
            UseStaticIP = false;

            // All file paths derive from the machine-wide application data folder. For example, if
            // that folder is C:\ProgramData, the log path is C:\ProgramData\GalroRa Connection
            // Manager\log.txt.
            AppDataFolder = String.Format("{0}\\GalroRa Connection Manager", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            LogFile = String.Format("{0}\\log.txt", AppDataFolder);
            CfgFile = String.Format("{0}\\service.cfg", AppDataFolder);
            StatisticDbFile = $"{AppDataFolder}\\statistic.info.db";
        }

        /// <summary>
        /// Copies every field one by one; strings are immutable, so sharing them does not link the
        /// two instances.
        /// </summary>
        public Config(Config src)
        {
            NetworkAdapter = src.NetworkAdapter;
            PortAlias = src.PortAlias;
            Baudrate = src.Baudrate;
            DataBits = src.DataBits;
            StopBits = src.StopBits;
            Parity = src.Parity;
            ReadTimeout = src.ReadTimeout;
            WriteTimeout = src.WriteTimeout;

            AutoConnect = src.AutoConnect;

            APN = src.APN;
            UserName = src.UserName;
            Password = src.Password;

            AutoUpdate = src.AutoUpdate;
            UseAutoApn = src.UseAutoApn;
            UseStaticIP = src.UseStaticIP;

            AppDataFolder = src.AppDataFolder;
            LogFile = src.LogFile;
            CfgFile = src.CfgFile;

            StatisticDbFile = src.StatisticDbFile;
        }

        public void Load()
        {
            // With no folder there can be no file, so the current values are written out as the
            // new config and nothing is read.
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
                Save();
                return;
            }

            if (!System.IO.File.Exists(CfgFile))
            {
                Save();
                return;
            }
               
            // FileMode.Open needs the file to exist, which the checks above ensure. Fields are
            // overwritten line by line, so if a parse throws partway, earlier lines are already
            // applied and the exception reaches the caller.
            using (FileStream fileStream = new FileStream(CfgFile, FileMode.Open))
            using (StreamReader streamReader = new StreamReader(fileStream))
            {
                while (!streamReader.EndOfStream)
                {
                    var line = streamReader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    // Only the whole line is trimmed, so "BaudRate = 9600" gives the key "BaudRate
                    // ", which matches no case and is ignored.
                    line = line.Trim();
                    if (line.Length > 0)
                    {
                        // Everything after the first '=' is the value, so a value may hold '='.
                        var pair = line.Split(new[] { '=' }, 2);
                        // Keys match case-sensitively, and unrecognised keys fall to the default
                        // branch and are skipped. Each recognised key needs an '=' so that pair[1]
                        // exists.
                        switch (pair[0])
                        {
                            case "AdapterFeature":
                                NetworkAdapter = pair[1];
                                break;
                            case "PortAlias":
                                PortAlias = pair[1];
                                break;
                            case "BaudRate":
                                Baudrate = int.Parse(pair[1]);
                                break;
                            case "DataBits":
                                DataBits = int.Parse(pair[1]);
                                break;
                            case "StopBits":
                                // Enum.Parse accepts the member names Save writes, such as "One"
                                // or "None", as well as numeric strings.
                                StopBits = (StopBits)Enum.Parse(typeof(StopBits), pair[1]);
                                break;
                            case "Parity":
                                Parity = (Parity)Enum.Parse(typeof(Parity), pair[1]);
                                break;
                            case "APN":
                                APN = pair[1];
                                break;
                            case "UserName":
                                UserName = pair[1];
                                break;
                            case "Password":
                                Password = pair[1];
                                break;
                            case "AutoConnect":
                                // bool.Parse accepts "True" or "False" in any letter case,
                                // matching what ToString writes in Save.
                                AutoConnect = bool.Parse(pair[1]);
                                break;
                            case "AutoUpdate":
                                AutoUpdate = bool.Parse(pair[1]);
                                break;
                            case "UseAutoApn":
                                UseAutoApn = bool.Parse(pair[1]); 
                                break;
                            case "UseStaticIP":
                                UseStaticIP = bool.Parse(pair[1]);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // A stored value of just "ncm2" becomes the full adapter name the default constructor
            // uses, so both spellings end up the same.
            if (NetworkAdapter == "ncm2")
            {
                NetworkAdapter = "IMC Network (ncm2)";
            }
        }

        public void Save()
        {
            // After the folder is created, the recursive call finds it and goes on to the write,
            // so the recursion goes at most one level deep.
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
                Save();
                return;
            }

            // FileMode.Create truncates an existing file, so each save replaces the whole config
            // instead of appending to it.
            using (FileStream fileStream = new FileStream(CfgFile, FileMode.Create))
            using (StreamWriter streamWriter = new StreamWriter(fileStream))
            {
                // The adapter is stored under the key AdapterFeature, the same name Load looks
                // for.
                streamWriter.WriteLine("AdapterFeature=" + NetworkAdapter);
                streamWriter.WriteLine("PortAlias=" + PortAlias);
                streamWriter.WriteLine("BaudRate=" + Baudrate.ToString());
                streamWriter.WriteLine("DataBits=" + DataBits.ToString());
                streamWriter.WriteLine("StopBits=" + StopBits.ToString());
                streamWriter.WriteLine("Parity=" + Parity.ToString());
                streamWriter.WriteLine("APN=" + APN);
                streamWriter.WriteLine("UserName=" + UserName);
                streamWriter.WriteLine("Password=" + Password);
                streamWriter.WriteLine("AutoConnect=" + AutoConnect.ToString());
                streamWriter.WriteLine("AutoUpdate=" + AutoUpdate.ToString());
                streamWriter.WriteLine("UseAutoApn=" + UseAutoApn.ToString());
                streamWriter.WriteLine("UseStaticIP=" + UseStaticIP.ToString());
            }
        }
    }
}
