/*
 * Server message carrying a terminal information text and its kind, turned into bytes under the
 * ReadInfo type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    // Kind 0: the terminal's system information; kind 1: its configuration.
    [Serializable]
    public class ReadInfo_SC
    {
        public ReadInfo_SC(string info, int kind)
        {
            Info = info;
            Kind = kind;
        }

        public string Info { get; private set; }

        /// <summary>
        /// Kind is not checked, so any int is sent as given.
        /// </summary>
        public int Kind { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.ReadInfo, this);
        }
    }
}
