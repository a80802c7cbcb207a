/*
 * Loads adapter configuration into a static list of groups. init reads a key=value file line by
 * line, skipping blank lines, # comments and lines with no name before '='. Names are lowercased
 * and passed to setProperty, which creates groups on first mention and sets their instances and
 * pool settings. If the file is missing, one default group with a single instance at the built-in
 * address and port is used. The file location comes from a registry value, with a folder on the
 * system drive as fallback.
 */
using System;
using System.IO;
using System.Collections;

namespace ZenreLor.ServletExec
{
    public class WebAdapterProperties
    {
        /// <summary>
        /// Used for the default group when no file is found, and by addInstances for any field an
        /// entry leaves out.
        /// </summary>
        private const string SE_DEFAULT_ADDR = "127.0.0.1";
        private const int SE_DEFAULT_PORT = 9999;

        private const string PROP_FILE_NAME = "bluedragon.properties";
        private const string DLL_NAME = "BlueDragon_Adapter.dll";

        public WebAdapterProperties()
        {
        }

        public static void init(string propPath)
        {
            // Errors while reading, including Int32.Parse failures inside setProperty, are logged
            // and stop the reading; properties applied before the error stay in effect.
            if (File.Exists(propPath))
            {
                try
                {
                    Logger.Info(Handler.DEBUG_MSG_PREFIX + " is about to read " + propPath + "...");
                    using (StreamReader reader = new StreamReader(propPath))
                    {
                        string line = null;

                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();

                            // Ignore comments and empty lines
                            if (line.Length <= 0 || line.StartsWith("#"))
                                continue;

                            // index <= 0 skips lines with no '=' or nothing before it; only the
                            // first '=' splits, so a value may itself contain '='.
                            int index = line.IndexOf("=");
                            if (index <= 0)
                                continue;

                            // Example: "servletexec.Main.Instances = a:1" yields name
                            // servletexec.main.instances and value a:1.
                            string name = line.Substring(0, index).Trim().ToLower();
                            string value = line.Substring(index + 1).Trim();

                            setProperty(name, value);
                        }
                        Logger.Info("done reading " + propPath + ".");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }
            }

            else
            {
                Logger.Error("Unable to locate and read the " + Handler.DEBUG_MSG_PREFIX + " config file: " + propPath);
                Logger.Error("Using hard-coded defaults...");
                Group g = new Group("default");
                g.addInstance(SE_DEFAULT_ADDR, SE_DEFAULT_PORT);
                addGroup(g);
            }
        }

        /// <summary>
        /// Shared by all handlers in the process; groups keep the order they were created in, so
        /// getGroup(0) is the first one mentioned.
        /// </summary>
        private static ArrayList groups = new ArrayList();

        public static string getProductHome()
        {
            return getBluedragonHome();
        }


        /// <summary>
        /// Reads the Home value under the product's HKLM key. If it is absent, the drive letter of
        /// the Windows system directory is used, e.g. C from C:\Windows\system32.
        /// </summary>
        public static string getBluedragonHome()
		{
            string keypath = "SOFTWARE\\ZenreLor Communications\\BlueDragon Server JX 7.1";
            string valuename = "Home";
            string regVal = getRegistryKeyValue_HKLM(keypath, valuename);

			if (regVal != null)
            {
                return regVal;
            }

            // This is the default
            string sys_drive = System.Environment.SystemDirectory.Substring(0, 1);
            return sys_drive + ":\\BlueDragon_Server_JX_71";
		}
		
		
        public static string getPropPath()
        {
            return getBluedragonHome() + "\\config\\" + PROP_FILE_NAME;
        }




        /// <summary>
        /// Returns null when either argument is null, the key cannot be opened, or the value is
        /// missing; otherwise it returns the value's ToString text.
        /// </summary>
        private static string getRegistryKeyValue_HKLM(string keyPath, string valueName)
        {
            string value = null;

            if (keyPath != null && valueName != null)
            {
                Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey regkey = localMachine.OpenSubKey(keyPath);

                if (regkey != null)
                {
                    object obj = regkey.GetValue(valueName);
                    if (obj != null)
                    {
                        value = obj.ToString();
                    }
                    regkey.Close();
                }
            }

            return value;
        }

        /// <summary>
        /// Three full names are ignored. Otherwise the text between the first two dots names the
        /// group and the rest names the property. Example: servletexec.main.pool-increment=3 sets
        /// pool increment 3 on group main, creating the group if needed. The group is created even
        /// when the property is servers, hosts or unknown, which are then ignored.
        /// </summary>
        private static void setProperty(string propName, string propValue)
        {
            if (propName ==  "servletexec.webserverservesstatic")
                return;

            if (propName ==  "servletexec.aliascheckinterval")
                return;

            if (propName ==  "servletexec.handlertype")
                return;

            int firstDot = propName.IndexOf('.');
            int secondDot = propName.IndexOf('.', firstDot + 1);
            // Names with fewer than two dots are ignored entirely.
            if (firstDot != -1 && secondDot != -1)
            {
                string name = propName.Substring(firstDot + 1, (secondDot - (firstDot + 1)));
                string property = propName.Substring(secondDot + 1);

                Group grp = getGroup(name);
                if (grp == null)
                {
                    grp = new Group(name);
                    addGroup(grp);
                }

                if (property == "instances")
                {
                    addInstances(grp, propValue);
                    return;
                }

                if (property == "retrytime")
                {
                    grp.setRetryTime(Int32.Parse(propValue));
                    return;
                }

                if (property == "servers")
                    return;

                if (property == "hosts")
                    return;

                if (property == "pool-increment")
                {
                    grp.setPoolIncrement(Int32.Parse(propValue));
                    return;
                }

                if (property == "pool-max-idle")
                {
                    grp.setPoolMaxIdle(Int32.Parse(propValue));
                    return;
                }

            }
        }

        /// <summary>
        /// Splits the value on commas; each entry is host or host:port, with the port falling back
        /// to SE_DEFAULT_PORT. A trailing backslash on the host is removed. Example: "a:8888,b"
        /// adds a on 8888 and b on the default port, and a non-numeric port makes Int32.Parse
        /// throw.
        /// </summary>
        private static void addInstances(Group grp, String propValue)
        {
            char[] delims = (",").ToCharArray();
            String[] instances = propValue.Split(delims);

            for (int i = 0; i < instances.Length; i++)
            {
                int pos = instances[i].IndexOf(':');

                String addr = SE_DEFAULT_ADDR;
                int port = SE_DEFAULT_PORT;

                if (pos == -1)
                {
                    addr = instances[i];
                }
                else
                {
                    addr = instances[i].Substring(0, pos);
                    port = Int32.Parse(instances[i].Substring(pos + 1));
                }
                if (addr.EndsWith("\\"))
                    addr = addr.Substring(0, addr.Length - 1);

                grp.addInstance(addr, port);
            }
        }

        public static ArrayList getGroups()
        {
            return groups;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when no group exists at i.
        /// </summary>
        public static Group getGroup(int i)
        {
            return (Group)groups[i];
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; names read from the file are already
        /// lowercased.
        /// </summary>
        public static Group getGroup(string name)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                Group grp = (Group)groups[i];
                if (grp.getName() == name)
                    return grp;
            }
            return null;
        }

        public static void addGroup(Group grp)
        {
            groups.Add(grp);
        }
    }
}
