/*
 * Gives the device a persistent identifier: the platform device ID when it can be read, otherwise
 * a value from the first usable file in a fixed list of paths, otherwise a fixed fallback string.
 * The constructor does all the work. retrieveUniqueUserIDFromPath reads a path, or failing that
 * makes a new random hash and tries to store it there, so the first path that can be read or
 * written decides the result.
 */
using System;
using System.IO;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
    public class UniqueUser
    {
        /// <summary>
        /// Tried in this order, and the search stops at the first path that yields or stores a
        /// value.
        /// </summary>
        private static String[] uniqueIDPaths = { @"\Storage\Windows\smartphone_eq.guid", 
                                                           @"\Windows\smartphone_eq.guid", 
                                                           @".\smartphone_eq.guid" };

        private string uniqueUserHash = "";

        public String UniqueUserHash
        {
            get
            {
                // Concatenating with "" keeps the getter from ever returning null.
                return "" + uniqueUserHash;
            }
            set
            {
                // A null value becomes empty, and Trim also removes the line break that WriteLine
                // adds when the value is saved and later read back.
                uniqueUserHash = "" + value;
                uniqueUserHash = uniqueUserHash.Trim();
            }
        }

        public UniqueUser()
        {
            try
            {
                // Only a TrafficEdgeException from this lookup leads on to the file paths below.
                String ID = MelvoVio.TrafficEdgeBusiness.Utility.NativeMethods.GetDeviceID;
                UniqueUserHash = ID;
                return;
            }
            catch (TrafficEdgeException te)
            {
                String que = te.Message + "" + te.GetType();
                que.ToString();
            }

            foreach (String uniqueIDPath in uniqueIDPaths)
            {
                if (retrieveUniqueUserIDFromPath(uniqueIDPath))
                    return;
            }

            if (UniqueUserHash.Length == 0)
            {
                retrieveUniqueUserIDFromPath("smartphone_eq.guid");
            }

            if (UniqueUserHash.Length == 0)
            {//we really really don't ever want to send an empty UniqueUserHash
                UniqueUserHash = "brokenUserHash";
            }
        }

        // Algorithm for writing out device specific stuff.
        private bool retrieveUniqueUserIDFromPath(String uniqueIDPath)
        {
            FileStream fileStream;
            try
            {
                fileStream = File.Open(uniqueIDPath, FileMode.Open);
                StreamReader sr = new StreamReader(fileStream);
                UniqueUserHash = sr.ReadToEnd();
                sr.Close();

                if (UniqueUserHash.Length > 0)
                    return true;
            }
            catch (Exception x)
            {
                String que = x.Message;
                que.ToString();
            }

            // Generate a GUID if it does not exist
            Random r = new Random();
            // Each part is 0 to 9,999,999, so parts 42 and 7 give the string "427" to hash.
            int part1 = r.Next(10000000);
            int part2 = r.Next(10000000);
            UniqueUserHash = MelvoVio.TrafficEdgeBusiness.Utility.MD5.HashString(part1 + "" + part2);

            // Cause an exception if the storage card is not mounted
            try
            {
                fileStream = File.Open(uniqueIDPath, FileMode.OpenOrCreate);
                StreamWriter sw = new StreamWriter(fileStream);
                sw.WriteLine(UniqueUserHash);
                sw.Close();
                return true;
            }
            catch (Exception x)
            {
                String que = x.Message;
                que.ToString();
            }

            return false;
        }
    }
}
