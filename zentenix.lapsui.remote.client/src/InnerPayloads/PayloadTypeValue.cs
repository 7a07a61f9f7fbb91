/*
 * Obsolete payload type tag; only NotIdentified, with value zero, is defined.
 */
using System;

namespace zentenix.lapsui.remote.client.InnerPayloads
{
    [Obsolete]
    public enum PayloadTypeValue
    {
        NotIdentified = 0,
    }
}
