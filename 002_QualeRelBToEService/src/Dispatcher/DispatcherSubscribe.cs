/*
 * Attribute carrying one DispatcherEventTypes value, set by its constructor and readable through
 * Type.
 */
using System;

namespace QualeRel.BToE.Service.Dispatcher
{
    public class DispatcherSubscribe : Attribute
    {
        public DispatcherEventTypes Type { get; set; }
        public DispatcherSubscribe(DispatcherEventTypes type)
        {            
            Type = type;
        }
    }
}
