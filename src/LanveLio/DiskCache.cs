using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace LanveLio
{
	/// <summary>
	/// Keeps one file per key in a folder under the engine's temporary cache path, and holds at
	/// most capacity entries.
	/// </summary>
	internal sealed class DiskCache
	{
		public const int kDefaultCapacity = 5;

		private readonly string m_Directory;

		public int capacity { get; set; }

		public bool full
		{
			get { return count >= capacity; }
		}

		private int count
		{
			get { return Directory.GetFiles(m_Directory).Length; }
		}

		/// <param name="clear">Whether to remove what an earlier run left in the folder.</param>
		public DiskCache(string directoryName, bool clear)
		{
			capacity = kDefaultCapacity;
			m_Directory = Util.GetTempFilePath(directoryName);
			if (clear && Directory.Exists(m_Directory))
			{
				Directory.Delete(m_Directory, true);
			}
			Directory.CreateDirectory(m_Directory);
		}

		/// <summary>
		/// Whether adding count more entries would go over capacity.
		/// </summary>
		public bool WillExceedCapacity(int count)
		{
			return this.count + count > capacity;
		}

		public bool KeyExists(string key)
		{
			return File.Exists(GetPath(key));
		}

		public void PutObject(string key, object obj)
		{
			using (var stream = File.Create(GetPath(key)))
			{
				new BinaryFormatter().Serialize(stream, obj);
			}
		}

		/// <summary>
		/// The stored object, or null when the key has none.
		/// </summary>
		public T GetObject<T>(string key) where T : class
		{
			if (!KeyExists(key))
			{
				return null;
			}
			using (var stream = File.OpenRead(GetPath(key)))
			{
				return (T) new BinaryFormatter().Deserialize(stream);
			}
		}

		public void DeleteObject(string key)
		{
			File.Delete(GetPath(key));
		}

		private string GetPath(string key)
		{
			return Path.Combine(m_Directory, Uri.EscapeDataString(key));
		}
	}
}
