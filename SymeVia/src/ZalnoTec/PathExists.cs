/*
 * Reports whether a directory exists, caching each answer per path in a static dictionary. Within
 * retry seconds of the last check, the cached status is returned. Otherwise DirectoryInfo.Exists
 * runs on a task that is waited on for at most timeout milliseconds, and a timeout or an exception
 * counts as false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalnoTec
{
    public class PathExists
    {
        private class CHECK
        {
            public DateTime when;
            public bool status;
            public CHECK()
            {
                when = DateTime.Now;
                status = false;
            }
        }
        private static Dictionary<string, CHECK> paths;
        public static bool Check(string path, int timeout, int retry)
        {
            if (paths == null)
                paths = new Dictionary<string, CHECK>();
            // A path seen for the first time is stored before checking, with status false and the
            // current time.
            CHECK c = new CHECK();
            if (paths.ContainsKey(path))
            {
                c = paths[path];
                if ((DateTime.Now - c.when).TotalSeconds < retry)
                    return c.status;
            }
            else
            {
                paths.Add(path, c);
            }
            var t = new Task<bool>(() =>
            {
                try
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
                    return di.Exists;
                }
                catch (Exception)
                {
                    return false;
                }
            });
            t.Start();

            // wait for the task to finish.
            c.status = (t.Wait(timeout) ? t.Result : false);
            // The time is taken after the wait, so the retry interval runs from the end of the
            // check.
            c.when = DateTime.Now;
            return c.status;
        }
    }
}
