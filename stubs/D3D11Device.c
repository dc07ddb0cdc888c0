/* Stand-in for the Direct3D 11 device: a COM object answering QueryInterface, AddRef/Release and
   ID3D10Multithread's Set/GetMultithreadProtected. */
#include <stdlib.h>

typedef struct { void **vtable; int multithreadProtected; } Device;

static int QueryInterface(Device *device, void *iid, Device **result) { *result = device; return 0; }
static unsigned AddRef(Device *device) { return 1; }
static int GetMultithreadProtected(Device *device) { return device->multithreadProtected; }

static int SetMultithreadProtected(Device *device, int protect)
{
    int previous = device->multithreadProtected;
    device->multithreadProtected = protect;
    return previous;
}

static void *vtable[] = { QueryInterface, AddRef, AddRef, NULL, NULL, SetMultithreadProtected, GetMultithreadProtected };

void *CreateDevice(void)
{
    Device *device = calloc(1, sizeof *device);
    device->vtable = vtable;
    return device;
}
