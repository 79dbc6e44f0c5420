/*
 * Adds to IComparable a CompareTo overload that also takes a MessageComparator argument.
 */
using System;

namespace EvteNex.DiffusionCore.Messaging
{

    public interface IMessageComparable :  IComparable<IMessageBase>
    {
        int CompareTo(IMessageBase message, MessageComparator comparator);
    }

}
