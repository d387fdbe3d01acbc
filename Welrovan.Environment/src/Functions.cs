/*
 * Persists an object graph to a file with BinaryFormatter and reads it back, so the type passed in
 * must be serializable. SaveData expands environment variables in the path and creates any missing
 * folders. LoadData opens the path exactly as given.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Welrovan.Quatrix;
using Welrovan.Quatrix.Diagnostics;

namespace Welrovan.Environment
{
	public static class Functions
	{
		
		public static bool SaveData<T>(T objGraph, string savePath)
		{
			savePath = System.Environment.ExpandEnvironmentVariables(savePath);
			
			// A null graph deletes any existing file and returns false, so saving null clears the
			// stored data.
			if (objGraph == null)
			{
				if (File.Exists(savePath))
				{
					File.Delete(savePath);
				}
								
				return false;
			}
			
			String directoryName = System.IO.Path.GetDirectoryName(savePath);
			if(!String.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			
			using (Stream stream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				BinaryFormatter binaryFormatter = new BinaryFormatter();
				binaryFormatter.Serialize(stream, objGraph);
			}

			return true;
		}
		
		public static T LoadData<T>(string loadPath)
		{
			if (File.Exists(loadPath) == false)
			{
				return default(T);
			}

			using (Stream stream = File.OpenRead(loadPath))
			{
				// An empty file yields default(T) instead of a deserialization error.
				if (stream.Length < 1)
				{
					return default(T);
				}

				BinaryFormatter deserializer = new BinaryFormatter();
				return (T) deserializer.Deserialize(stream);
			}
		}
	}
}
