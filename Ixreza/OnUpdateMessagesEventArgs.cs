/*
 * Event arguments carrying a single message count.
 */
using System;

namespace Ixreza
{
    public class OnUpdateMessagesEventArgs : EventArgs
    {
        public int count;
    }
}
