/*
 * Exposes a single event, ConnectionSequenceExhausted, carrying plain EventArgs with no details.
 */
using System;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    public interface IDiffusionConnectorEvents
    {
        event EventHandler<EventArgs> ConnectionSequenceExhausted;
    }
}
