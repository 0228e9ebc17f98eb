/*
 * The settings store: a UTF-8 text file of key=value lines. The file is read when the store is
 * made and read again whenever it changes on disk, after which evDbChange is raised. Changes are
 * gathered for half a second, so that one save raises the event once, after the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SELDABEX
{
    class ClsSettingDB
    {
        public event EventHandler evDbChange;
        Dictionary<string, string> values = new Dictionary<string, string>();
        string FilePath;
        FileSystemWatcher watcher;
        Timer delay;

        public ClsSettingDB(string path)
        {
            FilePath = path;
            Read();
            delay = new Timer(s =>
            {
                Read();
                evDbChange?.Invoke(this, EventArgs.Empty);
            });
            watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            watcher.Changed += OnFileChange;
            watcher.Created += OnFileChange;
            watcher.Renamed += OnFileChange;
            watcher.EnableRaisingEvents = true;
        }

        void OnFileChange(object sender, FileSystemEventArgs e)
        {
            delay.Change(500, Timeout.Infinite);
        }

        /// <summary>
        /// Returns the value of key, or "" when the file has no such line.
        /// </summary>
        public string GetValue(string key)
        {
            string v;
            return values.TryGetValue(key, out v) ? v : "";
        }

        void Read()
        {
            Dictionary<string, string> read = new Dictionary<string, string>();
            try
            {
                foreach (string s in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // A line with no '=' is skipped; a later line for the same key wins.
                    string[] parts = s.Split("=".ToCharArray(), 2);
                    if (parts.Length == 2) read[parts[0].Trim()] = parts[1].Trim();
                }
            }
            catch (IOException) { }
            values = read;
        }
    }
}
