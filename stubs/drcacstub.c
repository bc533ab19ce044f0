/*
 * Stand-in for the Windows HID stack and for the USB-CAN adapter (VID 31F2, PID 0103) with the
 * DRC AC units on its CAN bus, so that UsbLink runs on Linux under Mono. It exports the kernel32,
 * setupapi and hid functions that UsbLink imports; UsbLink.dll.config maps those DLLs to it.
 *
 * Set up through the environment, read when devices are enumerated:
 *   DRCAC_STUB_NODES  node addresses on the bus, for example "1,3"
 *   DRCAC_STUB_PID    the adapter's PID: 0103 by default, another for a foreign adapter, "none"
 *   DRCAC_STUB_DIR    where a unit writes the bytes it flashed as unit<N>.bin once it acknowledges
 *                     COMPLETE, and appends a line to pings.txt for each ping it gets
 *
 * Reports are LinkProtocol's: report ID, message type, command, payload length, payload; a reply
 * repeats type (with 0x80) and command and carries the answer code at byte 4. A CAN frame is
 * CanPacket's: identifier big-endian, flags (bit 0 extended), data length, data.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define REPORT_LENGTH 65
#define MESSAGE_REQ 0x01
#define MESSAGE_CMD_ACKCMD 0x02
#define MESSAGE_ANSWER 0x80
#define SYSTEM_QUERY 0x01
#define SYSTEM_CAN_NETWORK_TABLE 0x02
#define SYSTEM_CAN_WRITE 0x03

/* MessageAnswerCodes */
#define ACK 0x00
#define INVALID_DATA 0x01
#define OUT_OF_BOUNDS 0x02
#define DEVICE_OPERATION_ERROR 0x03
#define NOT_AVAILABLE_FEATURE 0xFF

#define CAN_NETWORK_PING_EXT_ID 0x00A00100u
#define CAN_UPDATE_REBOOT_EXT_ID 0x00A00200u
#define CAN_UPDATE_ERASE_EXT_ID 0x00A00300u
#define CAN_UPDATE_START_EXT_ID 0x00A00400u
#define CAN_UPDATE_ADDRESS_EXT_ID 0x00A00500u
#define CAN_UPDATE_FLASH_ERASE_EXT_ID 0x00A00600u
#define CAN_UPDATE_COMPLETE_EXT_ID 0x00A00700u
#define CAN_UPDATE_WRITE_EXT_ID_MASK 0x00A10000u
#define CAN_NO_ANSWER_NEEDED 0xFFFFFFFFu

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define HID_PATH_SUFFIX "#{4d1e55b2-f16f-11cf-88cb-001111000030}"

typedef struct
{
  uint32_t cbSize;
  uint8_t InterfaceClassGuid[16];
  uint32_t Flags;
  uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct
{
  void *DebugInfo;
  int32_t LockCount;
  int32_t RecursionCount;
  void *OwningThread;
  void *LockSemaphore; /* the pthread mutex, which does not fit in the struct */
  uintptr_t SpinCount;
} CRITICAL_SECTION;

/* the steps of the update sequence that a unit has gone through */
enum phase { IDLE, REBOOTED, ERASED, STARTED, WRITING, FLASH_ERASING };

struct unit
{
  enum phase phase;
  uint32_t size, received, rows;
  uint8_t *image;
};

struct handle
{
  int adapter;
  int has_reply;
  uint8_t reply[REPORT_LENGTH];
};

static const uint8_t hid_guid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
static pthread_mutex_t bus = PTHREAD_MUTEX_INITIALIZER;
static char device_paths[2][160];
static int device_count;
static uint8_t nodes[4];
static const char *stub_dir;
static struct unit units[256];
static int device_set;

static uint32_t be32(const uint8_t *bytes)
{
  return (uint32_t)bytes[0] << 24 | (uint32_t)bytes[1] << 16 | (uint32_t)bytes[2] << 8 | bytes[3];
}

static int on_bus(uint8_t node)
{
  return node != 0 && memchr(nodes, node, sizeof nodes) != NULL;
}

/* A keyboard is always present beside the adapter, so that the VID filter has work to do. */
static void configure(void)
{
  const char *pid = getenv("DRCAC_STUB_PID"), *list = getenv("DRCAC_STUB_NODES");
  device_count = 0;
  snprintf(device_paths[device_count++], sizeof device_paths[0], "\\\\?\\hid#vid_046d&pid_c31c&mi_00#7&1a2b3c4d&0&0000" HID_PATH_SUFFIX);
  if (pid == NULL)
    pid = "0103";
  if (strcmp(pid, "none") != 0)
  {
    char *path = device_paths[device_count++];
    snprintf(path, sizeof device_paths[0], "\\\\?\\hid#vid_31f2&pid_%s#8&2c3d4e5f&0&0000" HID_PATH_SUFFIX, pid);
    for (; *path; ++path)
      if (*path >= 'A' && *path <= 'Z')
        *path += 'a' - 'A';
  }
  memset(nodes, 0, sizeof nodes);
  for (int n = 0; list != NULL && *list && n < 4; ++n)
  {
    char *end;
    nodes[n] = (uint8_t)strtoul(list, &end, 10);
    list = *end ? end + 1 : end;
  }
  for (int i = 0; i < 256; ++i)
  {
    free(units[i].image);
    memset(&units[i], 0, sizeof units[i]);
  }
  stub_dir = getenv("DRCAC_STUB_DIR");
}

static void write_file(const char *name, const char *mode, const void *data, size_t length)
{
  char path[512];
  FILE *file;
  if (stub_dir == NULL)
    return;
  snprintf(path, sizeof path, "%s/%s", stub_dir, name);
  if ((file = fopen(path, mode)) != NULL)
  {
    fwrite(data, 1, length, file);
    fclose(file);
  }
}

/* The unit's side of a frame: its answer code, or -1 when no unit takes the frame. */
static int can_write(const uint8_t *frame)
{
  uint32_t id = be32(frame);
  uint8_t node = (uint8_t)(id >> 24), length = frame[5];
  const uint8_t *data = frame + 6;
  struct unit *unit = &units[node];
  char name[32];

  if (!(frame[4] & 0x01) || length > 8 || !on_bus(node))
    return -1;
  if ((id & 0x00FFFF00u) == CAN_UPDATE_WRITE_EXT_ID_MASK)
  {
    if (unit->phase != WRITING)
      return DEVICE_OPERATION_ERROR;
    if ((id & 0xFF) != unit->rows % 256)
      return INVALID_DATA;
    if (unit->received + length > unit->size)
      return OUT_OF_BOUNDS;
    memcpy(unit->image + unit->received, data, length);
    unit->received += length;
    unit->rows++;
    return ACK;
  }
  switch (id & 0x00FFFFFFu)
  {
  case CAN_NETWORK_PING_EXT_ID:
    snprintf(name, sizeof name, "unit %u ping\n", node);
    write_file("pings.txt", "a", name, strlen(name));
    return ACK;
  case CAN_UPDATE_REBOOT_EXT_ID:
    unit->phase = REBOOTED;
    return ACK;
  case CAN_UPDATE_ERASE_EXT_ID:
    if (unit->phase != REBOOTED)
      return DEVICE_OPERATION_ERROR;
    unit->phase = ERASED;
    return ACK;
  case CAN_UPDATE_START_EXT_ID:
    if (unit->phase != ERASED)
      return DEVICE_OPERATION_ERROR;
    if (length != 4)
      return INVALID_DATA;
    unit->size = be32(data);
    unit->received = unit->rows = 0;
    free(unit->image);
    unit->image = malloc(unit->size + 1);
    unit->phase = STARTED;
    return ACK;
  case CAN_UPDATE_ADDRESS_EXT_ID:
    if (unit->phase != STARTED)
      return DEVICE_OPERATION_ERROR;
    if (length != 4)
      return INVALID_DATA;
    unit->phase = WRITING;
    return ACK;
  case CAN_UPDATE_FLASH_ERASE_EXT_ID:
    if (unit->phase != WRITING && unit->phase != FLASH_ERASING)
      return DEVICE_OPERATION_ERROR;
    unit->phase = FLASH_ERASING;
    return ACK;
  case CAN_UPDATE_COMPLETE_EXT_ID:
    if (unit->phase != WRITING && unit->phase != FLASH_ERASING)
      return DEVICE_OPERATION_ERROR;
    if (unit->received != unit->size)
      return INVALID_DATA;
    snprintf(name, sizeof name, "unit%u.bin", node);
    write_file(name, "wb", unit->image, unit->received);
    unit->phase = IDLE;
    return ACK;
  }
  return NOT_AVAILABLE_FEATURE;
}

/* The adapter's side of one output report; the reply waits in the handle for ReadFile. */
static void adapter_request(struct handle *handle, const uint8_t *report)
{
  uint8_t *reply = handle->reply;
  memset(reply, 0, REPORT_LENGTH);
  reply[1] = report[1] | MESSAGE_ANSWER;
  reply[2] = report[2];
  reply[3] = 1;
  handle->has_reply = 1;
  if (report[1] == MESSAGE_REQ && report[2] == SYSTEM_QUERY)
    reply[4] = ACK;
  else if (report[1] == MESSAGE_REQ && report[2] == SYSTEM_CAN_NETWORK_TABLE)
  {
    reply[3] = 5;
    reply[4] = ACK;
    memcpy(reply + 5, nodes, sizeof nodes);
  }
  else if (report[1] == MESSAGE_CMD_ACKCMD && report[2] == SYSTEM_CAN_WRITE)
  {
    uint32_t answer_id = be32(report + 4);
    int code = can_write(report + 8);
    /* The adapter waits for the unit's answer only when one is asked for. */
    if (answer_id == CAN_NO_ANSWER_NEEDED)
      handle->has_reply = 0;
    else
      reply[4] = code < 0 || answer_id != be32(report + 8) ? DEVICE_OPERATION_ERROR : (uint8_t)code;
  }
  else
    reply[4] = NOT_AVAILABLE_FEATURE;
}

void InitializeCriticalSection(CRITICAL_SECTION *section)
{
  pthread_mutexattr_t attributes;
  pthread_mutex_t *mutex = malloc(sizeof *mutex);
  pthread_mutexattr_init(&attributes);
  pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
  pthread_mutex_init(mutex, &attributes);
  pthread_mutexattr_destroy(&attributes);
  memset(section, 0, sizeof *section);
  section->LockSemaphore = mutex;
}

void EnterCriticalSection(CRITICAL_SECTION *section)
{
  pthread_mutex_lock(section->LockSemaphore);
}

int TryEnterCriticalSection(CRITICAL_SECTION *section)
{
  return pthread_mutex_trylock(section->LockSemaphore) == 0;
}

void LeaveCriticalSection(CRITICAL_SECTION *section)
{
  pthread_mutex_unlock(section->LockSemaphore);
}

void DeleteCriticalSection(CRITICAL_SECTION *section)
{
  pthread_mutex_destroy(section->LockSemaphore);
  free(section->LockSemaphore);
  section->LockSemaphore = NULL;
}

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
  char path[160];
  size_t i;
  for (i = 0; i < sizeof path - 1 && fileName[i] != 0; ++i)
    path[i] = (char)fileName[i];
  path[i] = '\0';
  for (int device = 0; device < device_count; ++device)
  {
    if (strcasecmp(path, device_paths[device]) == 0)
    {
      struct handle *handle = calloc(1, sizeof *handle);
      handle->adapter = strstr(device_paths[device], "vid_31f2") != NULL;
      return handle;
    }
  }
  return INVALID_HANDLE_VALUE;
}

int CloseHandle(void *handle)
{
  free(handle);
  return 1;
}

/* Only the adapter takes output reports, and only of its report length. */
int WriteFile(void *file, const void *buffer, uint32_t numberOfBytesToWrite, uint32_t *numberOfBytesWritten, void *overlapped)
{
  struct handle *handle = file;
  if (!handle->adapter || numberOfBytesToWrite != REPORT_LENGTH)
    return 0;
  pthread_mutex_lock(&bus);
  adapter_request(handle, buffer);
  pthread_mutex_unlock(&bus);
  *numberOfBytesWritten = numberOfBytesToWrite;
  return 1;
}

/* A device would wait for its next input report; the stand-in has none coming and fails at once. */
int ReadFile(void *file, void *buffer, uint32_t numberOfBytesToRead, uint32_t *numberOfBytesRead, void *overlapped)
{
  struct handle *handle = file;
  if (!handle->has_reply || numberOfBytesToRead < REPORT_LENGTH)
    return 0;
  memcpy(buffer, handle->reply, REPORT_LENGTH);
  handle->has_reply = 0;
  *numberOfBytesRead = REPORT_LENGTH;
  return 1;
}

void HidD_GetHidGuid(uint8_t *hidGuid)
{
  memcpy(hidGuid, hid_guid, sizeof hid_guid);
}

void *SetupDiGetClassDevsW(const uint8_t *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
  configure();
  return &device_set;
}

int SetupDiEnumDeviceInterfaces(void *deviceInfoSet, void *deviceInfoData, const uint8_t *interfaceClassGuid, uint32_t memberIndex,
                                SP_DEVICE_INTERFACE_DATA *deviceInterfaceData)
{
  if (deviceInterfaceData->cbSize != sizeof *deviceInterfaceData || memberIndex >= (uint32_t)device_count)
    return 0;
  memcpy(deviceInterfaceData->InterfaceClassGuid, interfaceClassGuid, sizeof hid_guid);
  deviceInterfaceData->Flags = 1;
  deviceInterfaceData->Reserved = memberIndex;
  return 1;
}

/* The detail is cbSize (8 in a 64-bit process) followed by the UTF-16 path and its terminator. */
int SetupDiGetDeviceInterfaceDetailW(void *deviceInfoSet, SP_DEVICE_INTERFACE_DATA *deviceInterfaceData, uint32_t *detail,
                                     uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
  const char *path = device_paths[deviceInterfaceData->Reserved];
  uint32_t needed = 4 + (uint32_t)(strlen(path) + 1) * 2;
  uint16_t *devicePath;
  if (requiredSize != NULL)
    *requiredSize = needed;
  if (detail == NULL || detailSize < needed || *detail != 8)
    return 0;
  devicePath = (uint16_t *)(detail + 1);
  for (size_t i = 0; i <= strlen(path); ++i)
    devicePath[i] = (uint8_t)path[i];
  return 1;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
  return 1;
}
