/*
 * Event data carrying the description of an operation that finished within its timeout. Handlers
 * may mark it handled.
 */
using System;
using System.ComponentModel;

namespace QualeRel.BToE.View
{
    public class ExecutePassEventArg : HandledEventArgs
    {
        public String Description { get; private set; }

        public ExecutePassEventArg(string description)
        {
            Description = description;
        }
    }
}
