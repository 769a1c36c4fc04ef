/* Stand-in for agModInst.dll: the PCI memory driver is a device, so agPciMemDriverLoad only says
 * what it was asked (1 load, 0 unload) on stderr and reports success. */
#include <stdio.h>

unsigned int agPciMemDriverLoad(int load)
{
    fprintf(stderr, "agModInst stand-in: agPciMemDriverLoad(%d)\n", load);
    return 0;
}
