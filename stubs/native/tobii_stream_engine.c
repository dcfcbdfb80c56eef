/* Stand-in for the eye tracker's device library (tobii_stream_engine): a plain device. A host or test
 * creates devices, says which image streams each supports, and hands in frames; a frame handed in for
 * a stream reaches the callback subscribed to that stream on that device, with the subscriber's user
 * data. The frame is passed on as given: the subscriber and the host agree on its layout. */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>

/* tobii_error_t as the SDK stand-in (stubs/Tobii.XR/StreamEngine.cs) numbers it */
enum { NO_ERROR = 0, INVALID_PARAMETER = 1, NOT_SUPPORTED = 2, ALREADY_SUBSCRIBED = 3, NOT_SUBSCRIBED = 4 };
enum { STREAM_LIMITED_IMAGE = 7, STREAM_DIAGNOSTICS_IMAGE = 13, STREAM_IMAGE = 14, STREAM_COUNT = 32 };

typedef void (*image_callback)(const void *image, void *user_data);
typedef struct {
    bool supported[STREAM_COUNT];
    image_callback callback[STREAM_COUNT];
    void *user_data[STREAM_COUNT];
} device_t;

void *tobii_standin_device_create(void) { return calloc(1, sizeof(device_t)); }
void tobii_standin_device_destroy(void *device) { free(device); }

int tobii_standin_set_stream_supported(device_t *device, int stream, int supported)
{
    if (!device || stream < 0 || stream >= STREAM_COUNT)
        return INVALID_PARAMETER;
    device->supported[stream] = supported != 0;
    return NO_ERROR;
}

int tobii_standin_hand_in_frame(device_t *device, int stream, const void *image)
{
    if (!device || !image || stream < 0 || stream >= STREAM_COUNT)
        return INVALID_PARAMETER;
    if (!device->callback[stream])
        return NOT_SUBSCRIBED;
    device->callback[stream](image, device->user_data[stream]);
    return NO_ERROR;
}

int tobii_internal_stream_supported(device_t *device, int stream, int32_t *supported)
{
    if (!device || !supported || stream < 0 || stream >= STREAM_COUNT)
        return INVALID_PARAMETER;
    *supported = device->supported[stream];
    return NO_ERROR;
}

static int subscribe(device_t *device, int stream, image_callback callback, void *user_data)
{
    if (!device || !callback)
        return INVALID_PARAMETER;
    if (!device->supported[stream])
        return NOT_SUPPORTED;
    if (device->callback[stream])
        return ALREADY_SUBSCRIBED;
    device->callback[stream] = callback;
    device->user_data[stream] = user_data;
    return NO_ERROR;
}

static int unsubscribe(device_t *device, int stream)
{
    if (!device)
        return INVALID_PARAMETER;
    if (!device->callback[stream])
        return NOT_SUBSCRIBED;
    device->callback[stream] = NULL;
    device->user_data[stream] = NULL;
    return NO_ERROR;
}

int tobii_wearable_limited_image_subscribe(device_t *d, image_callback cb, void *user_data)
{
    return subscribe(d, STREAM_LIMITED_IMAGE, cb, user_data);
}
int tobii_wearable_limited_image_unsubscribe(device_t *d) { return unsubscribe(d, STREAM_LIMITED_IMAGE); }
int tobii_wearable_diagnostics_image_subscribe(device_t *d, image_callback cb, void *user_data)
{
    return subscribe(d, STREAM_DIAGNOSTICS_IMAGE, cb, user_data);
}
int tobii_wearable_diagnostics_image_unsubscribe(device_t *d) { return unsubscribe(d, STREAM_DIAGNOSTICS_IMAGE); }
int tobii_wearable_image_subscribe(device_t *d, image_callback cb, void *user_data)
{
    return subscribe(d, STREAM_IMAGE, cb, user_data);
}
int tobii_wearable_image_unsubscribe(device_t *d) { return unsubscribe(d, STREAM_IMAGE); }
