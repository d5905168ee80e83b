/*
 * Keeps named long values in a JSON file: the constructor loads the file once, Get reads only from
 * the in-memory dictionary, and each Set rewrites the whole file. Load and Save use the same
 * DataContractJsonSerializer setup for Dictionary<string, long>, so Save writes the format Load
 * reads. Read and write errors are swallowed.
 */
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DreamStarter.Core
{
    [System.Runtime.Serialization.DataContract]
	public class PersistentProperty
	{
		readonly string path;

        [System.Runtime.Serialization.DataMember]
		Dictionary<string, long> data = new Dictionary<string, long>();

		public PersistentProperty(string filePath)
		{
		    this.path = filePath;
		    this.Load();
		}

		public long Get(string key)
		{
		    // A missing key reads as 0, so callers can't tell an unset key from one stored as 0.
		    if (!this.data.TryGetValue(key, out var value))
			{
				return 0;
			}
			return value;
		}

		public void Set(string key, long value)
		{
		    this.data[key] = value;
		    // If this write fails, the new value stays in memory but is lost on the next load.
		    this.Save();
		}

        private void Load()
        {
            if (!File.Exists(this.path))
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(this.path);
                // An empty or whitespace-only file counts as no data, not as a parse error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                var ser = new DataContractJsonSerializer(typeof(Dictionary<string, long>));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var loaded = ser.ReadObject(ms) as Dictionary<string, long>;
                    if (loaded != null)
                    {
                        this.data = loaded;
                    }
                }
            }
            catch
            {
                // A corrupt file resets to an empty map, and the next Set overwrites it.
                this.data = new Dictionary<string, long>();
            }
        }

        private void Save()
        {
            try
            {
                var ser = new DataContractJsonSerializer(typeof(Dictionary<string, long>));

                using (var ms = new MemoryStream())
                {
                    ser.WriteObject(ms, this.data);
                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    File.WriteAllText(this.path, json);
                }
            }
            catch
            {
                // Ignored
            }
        }
	}
}
