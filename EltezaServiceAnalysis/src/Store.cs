using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Elteza.ServiceAnalysis
{
    /// <summary>
    /// Saves and loads reviews and settings as indented UTF-8 JSON that a person can read and edit;
    /// dictionaries such as the property aliases are plain JSON objects.
    /// </summary>
    public static class Store
    {
        static DataContractJsonSerializer Serializer(Type type) { return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }); }

        static void Write(Stream stream, object value)
        {
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true, "  ")) { Serializer(value.GetType()).WriteObject(writer, value); writer.Flush(); }
        }

        public static T Load<T>(string file)
        {
            try { using (var stream = File.OpenRead(file)) return (T)Serializer(typeof(T)).ReadObject(stream); }
            catch (Exception error) { throw new InvalidDataException("The file " + file + " could not be read. " + error.Message, error); }
        }

        public static void Save(string file, object value) { Workbook.WriteReplacing(file, stream => Write(stream, value)); }

        public static T Clone<T>(T value)
        {
            using (var memory = new MemoryStream()) { Serializer(typeof(T)).WriteObject(memory, value); memory.Position = 0; return (T)Serializer(typeof(T)).ReadObject(memory); }
        }
    }
}
