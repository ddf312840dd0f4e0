using System;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// Handles saving and loading an object from a file using a JSON serializer/deserializer.  Notice files are stored in "Temp" but they are security hidden.
    /// </summary>
    public class ObjectPersister
    {
        static readonly ILog Logger = LogManager.GetLogger(typeof(ObjectPersister));

        /// <summary>
        /// Saves [Serializable] objects as binary serialization does: by their fields, private ones
        /// included and [NonSerialized] ones (events) left out, created without running a
        /// constructor and then passed to their [OnDeserialized] methods. Type names are written
        /// where an object's type differs from the declared one, so the items of a list of an
        /// abstract or base type load back as their own types.
        /// </summary>
        static JsonSerializer CreateSerializer()
        {
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false }
            });
        }

        /// <summary>
        /// Write an object to a file (overwriting existing file if necessary).
        /// </summary>
        /// <typeparam name="T">The type of object to serialize and write.</typeparam>
        /// <param name="filename">The name of the file to store the object in.</param>
        /// <param name="objectToSerialize">The object to write out.</param>
        public static void WriteToFile<T>(string filename, T objectToSerialize)
        {
            string tempFile = null;
            try
            {
                // Creates a new, empty file with a unique name in the user's temp folder.
                // Serializing there first leaves the target file untouched if serialization fails.
                tempFile = Path.GetTempFileName();

                // OpenWrite does not truncate, but the temp file starts empty, so no old bytes can
                // remain.
                using (FileStream stream = File.OpenWrite(tempFile))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    JsonSerializer serializer = CreateSerializer();
                    serializer.Serialize(writer, objectToSerialize);
                }

                // The temp file is marked hidden before it is copied over the target.
                File.SetAttributes(tempFile, FileAttributes.Hidden);

                File.Copy(tempFile, filename, true); // Overwrite existing file.
                File.Delete(tempFile);
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so callers are not told the write failed.
                // The temp file is deleted as well, so failed writes leave none behind.
                Logger.Error(e.Message);
                if (tempFile != null) File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Read file contents and return object.
        /// </summary>
        /// <typeparam name="T">The object type you intend to be returned.  If the file content was a different type you will get an exception.</typeparam>
        /// <param name="filename">The filename to look for.</param>
        /// <returns>The deserialized object of the type you specified.</returns>
        public static T LoadFromFile<T>(string filename)
        {
            // Returns default(T) when the file is missing, empty or cannot be read.
            T result = default(T);
            if (File.Exists(filename))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(filename))
                    {
                        // An empty file yields default(T) and is left in place.
                        if (stream.Length > 0)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                JsonSerializer serializer = CreateSerializer();
                                result = (T)serializer.Deserialize(reader, typeof(T));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A file that cannot be read or deserialized is deleted, so the next load
                    // returns default(T) instead of failing again.
                    Logger.Error(e);
                    File.Delete(filename);
                }
            }

            return result;
        }
    }
}
