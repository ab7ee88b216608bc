/*
 * Direction byte: 0 is PC to phone, 1 is phone to PC.
 */
namespace QualeRel.BToE.Service.Phone
{
    public enum ACIPPHeaderDirection : byte
    {
        DIR_PC_TO_PHONE,
        DIR_PHONE_TO_PC
    }
}
