using System;
using System.Data;
using System.Reflection;
using System.Runtime.Serialization;

namespace TCP_Messages
{
    // Lets BinaryFormatter rebuild only the message classes of this library and the framework types they carry.
    internal sealed class MessageBinder : SerializationBinder
    {
        // A DataTable also writes the Version of its format.
        private static readonly Type[] Carried = { typeof(DataTable), typeof(Version) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            string assembly = new AssemblyName(assemblyName).Name;
            // Types of this library are resolved in its own assembly. Any other type must be
            // listed in Carried under the same assembly name.
            Type type = assembly == typeof(MessageBinder).Assembly.GetName().Name
                ? typeof(MessageBinder).Assembly.GetType(typeName)
                : Array.Find(Carried, t => t.FullName == typeName && t.Assembly.GetName().Name == assembly);
            // Throwing aborts the deserialization of the whole message.
            if (type == null)
                throw new SerializationException("Tipo não permitido numa mensagem: " + typeName + ", " + assemblyName);
            return type;
        }
    }
}
