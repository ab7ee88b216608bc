/*
 * Claims every control payload whose length differs from 41 bytes, answering it with
 * BaseEmulator's header-only response.
 */
using QualeRel.BToE.Service.Properties;
using QualeRel.BToE.Service.Util;
using Unity;

namespace QualeRel.BToE.Service.Phone.Emulators
{
    internal class HIDEmulator : BaseEmulator
    {
        public override bool CanExecute(byte[] payload)
        {
            if (payload.Length == PhoneHandler._BTOE_WITH_HEADER_SIZE)
            {
                return false;
            }

            return true;
        }

    }
}
