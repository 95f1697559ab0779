/* Stand-in for Windows' oleaut32 (liboleaut32.so): frees the BSTRs that the
   SerialTools driver stand-in (serialxp.c) hands out: a 4-byte length
   prefix before the UTF-16 text. */
#include <stdlib.h>

int SysFreeString(void *bstr)
{
    if (bstr)
        free((char *)bstr - 4);
    return 0;
}
