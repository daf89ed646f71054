/*
 * Server message carrying an enrolled template from a terminal, under the UserEnrollInTerminal
 * type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class UserEnrollInTerminal_SC
    {
        public UserEnrollInTerminal_SC(byte[] template)
        {
            // The array reference is kept, not copied, so later changes to it show up in the
            // bytes.
            Template = template;
        }

        public byte[] Template { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.UserEnrollInTerminal, this);
        }
    }
}
