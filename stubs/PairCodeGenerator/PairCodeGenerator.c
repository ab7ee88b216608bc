/*
 * Stand-in for the maker's native pair-code library (PairCodeGenerator.dll), built to
 * libPairCodeGenerator.so. Not the real algorithm: a plain reversible payload encoding and a
 * pair code that is the phone's IPv4 address written as 8 hex digits (7F000001 = 127.0.0.1).
 */
#include <ctype.h>

/* out[i] = in[i] ^ key ^ table[(key + i) & 0xFF]; applying it twice gives the input back. */
void EncodeDecodeBuffer(unsigned char key, const unsigned char *table, const unsigned char *in, int len, unsigned char *out)
{
    for (int i = 0; i < len; i++)
        out[i] = in[i] ^ key ^ table[(key + i) & 0xFF];
}

static int hex_value(unsigned char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    c = (unsigned char)toupper(c);
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Writes the 4 address bytes into ip and returns 1; anything but 8 hex digits leaves ip as it is and returns 0. */
int DecodePairCode(const unsigned char *in, int len, unsigned char *ip, int ip_length)
{
    unsigned char bytes[4];
    if (in == 0 || ip == 0 || len != 8 || ip_length < 4)
        return 0;
    for (int i = 0; i < 4; i++)
    {
        int high = hex_value(in[2 * i]), low = hex_value(in[2 * i + 1]);
        if (high < 0 || low < 0)
            return 0;
        bytes[i] = (unsigned char)(high * 16 + low);
    }
    for (int i = 0; i < 4; i++)
        ip[i] = bytes[i];
    return 1;
}
