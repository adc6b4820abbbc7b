/*
 * Declares the internal delegate type for data-received event handlers.
 */
using System;
using Communication;

namespace Communication
{
    internal delegate void DataReceivedEventHandler(Object sender, DataReceivedEventArgs e);
}
