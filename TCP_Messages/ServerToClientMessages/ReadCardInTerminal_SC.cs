/*
 * Server message carrying a card number read on a terminal, under the ReadCardInTerminal type
 * byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class ReadCardInTerminal_SC
    {
        public ReadCardInTerminal_SC(string card)
        {
            Card = card;
        }

        public string Card { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.ReadCardInTerminal, this);
        }
    }
}
