/*
 * Only supplies PostPcAudioControl as the event type; all other behavior comes from
 * BaseActionOnDriver.
 */
using QualeRel.BToE.Service.Dispatcher;
using log4net;

namespace QualeRel.BToE.Service.Phone.Actions
{
    class PcAudioAction : BaseActionOnDriver
    {
        protected override DispatcherEventTypes Type
        {
            get { return DispatcherEventTypes.PostPcAudioControl; }
        }
    }
}
