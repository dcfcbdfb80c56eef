/*
 * Stand-in for the native recording library `ocumen_io` (the recording package's world writer,
 * connector, reader and world view, bound by src/IO/Interop.cs). It exports every
 * function Interop.cs declares, with the C# structs' layouts, and keeps recordings in the stream
 * format below. Written from the C# callers and stubs' DESIGN.md; it is not the original library.
 *
 * STREAM FORMAT -- all integers little-endian, fields packed without padding.
 *
 *   Header, 32 bytes, once at the start of every file / TCP stream:
 *      0  u8[8]  magic "OCUMENIO"
 *      8  u8     app version major     (the writing library's version_ocumen_data(), 1.0.0)
 *      9  u8     app version minor
 *     10  u8     app version patch
 *     11  u8     reserved (0)
 *     12  i64    app version build
 *     20  u8     STREAM VERSION major  (this stand-in writes and knows only stream version 1.0.0)
 *     21  u8     stream version minor
 *     22  u8     stream version patch
 *     23  u8     reserved (0)
 *     24  i64    stream version build
 *
 *   Records, back to back from offset 32; one per writer call:
 *     +0      u32  kind (below)
 *     +4      u64  user id
 *     +12     i64  time (the UserAtTime time; video: common_meta.rendered_time; generic
 *                  descriptor: 0; generic data: its first entry's time)
 *     +20     u32  payload length N (at most 256 MiB)
 *     +24     N    payload
 *     +24+N   u32  checksum: 32-bit FNV-1a over the record's 24+N bytes before it
 *   A reader treats a bad checksum, an unknown kind, an absurd length or a payload that does not
 *   fit its kind as a damaged record: it reports it and stops reading that source.
 *
 *   Kinds and payloads (structs are stored as their raw C layout, sizes as in the C ABI):
 *      1 frame number        u32                     13 instance lifetimes  n x InstanceLifetime (16)
 *      2 headset camera      CameraPose (64)         14 object poses        n x ObjectPose (72)
 *      3 headset views       StereoViews (128)       15 object meshes       n x ObjectMesh (16)
 *      4 headset projections StereoProjections (128) 16 mesh data   u64 mesh_id, u32 nv, u32 ni,
 *      5 combined gaze       CombinedGaze (24)                      nv x Vector3f32, ni x i32
 *      6 binocular gaze      BinocularGaze (48)      17 entity label u64 entity, u32 len, len bytes
 *      7 device time         EyeTrackerDeviceTimestamp (8)          of UTF-8 (no terminator)
 *      8 convergence         ConvergenceDistance (4) 18 collider shapes     n x ColliderShape (64)
 *      9 position guide      PositionGuide (16)      19 collider poses      n x ColliderPose (72)
 *     10 pupil size          PupilSizeAbsolute (8)   20 gizmos              n x Gizmo3D (120)
 *     11 entrance pupil      EntrancePupilData (24)  21 image     ImageDescriptor (20), image bytes
 *     12 blink state         BlinkState (8)          22 controller buttons n x ControllerButtonState (16)
 *                            (no writer call)        23 controller poses   n x ControllerPose (68)
 *                                                    24 video frame VideoFrameDescriptor (40), bytes
 *     25 generic descriptor  u32 track id, u16 element size, u16 reserved, i32 well-known type,
 *                            u64 entity id, u32 cls length, cls bytes, u32 prop length, prop bytes
 *                            (the record's user is the descriptor's user)
 *     26 generic data        u32 track id, u32 count, count x i64 times, count x element bytes
 *                            (the track id refers to an earlier descriptor of the same stream)
 *
 * Writers and logging are thread-safe; a connector, reader or view is used by one thread at a time.
 * Query results (slices, strings) point into memory the reader or view owns: each query entry point
 * has its own scratch area, replaced on that entry point's next call.
 */
#include <algorithm>
#include <cerrno>
#include <cmath>
#include <cstdarg>
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <deque>
#include <initializer_list>
#include <iterator>
#include <map>
#include <memory>
#include <mutex>
#include <set>
#include <string>
#include <tuple>
#include <vector>

#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

// ---------------------------------------------------------------------------------------------
// C ABI types (the C# declarations are the source of truth)

struct Slice { const void *data; uint64_t len; };
struct SliceMut { void *data; uint64_t len; };
struct UserAtTime { uint64_t user_id; int64_t time; };
struct UserInTimeRange { uint64_t user_id; int64_t first_inclusive, last_inclusive; };
struct LoggerConfiguration { int32_t log_level; uint32_t max_log_wait_ms; };
struct LogMessage { int32_t level; const char *message; const char *file; uint32_t line; };
typedef void (*LogCallback)(LogMessage);
typedef void (*DataCallback)(Slice);
typedef void (*ErrorCallback)(int32_t, void *);
struct Version { uint8_t major, minor, patch; int64_t build; };

struct Vec3 { float x, y, z; };             // Vector3f32 and Point3f32
struct Point2 { float x, y; };
struct Matrix4 { float m[16]; };            // column-major: m[col * 4 + row]
struct Quaternion { float s; Vec3 v; };
struct Ray { Vec3 origin, direction; };

struct CameraPose { Matrix4 camera_to_world; };
struct Stereo { Matrix4 left, right; };     // StereoViews and StereoProjections
struct CombinedGaze { Ray gaze; };
struct BinocularGaze { Ray left, right; };
struct DeviceTimestamp { uint64_t time_stamp; };
struct ConvergenceDistance { float distance_m; };
struct PositionGuide { Point2 left, right; };
struct PupilSize { float left_mm, right_mm; };
struct EntrancePupil { Vec3 left, right; };
struct BlinkState { int32_t left, right; };

struct InstanceLifetime { uint64_t instance_id; bool enabled; };
struct ObjectPose { uint64_t object_id; Matrix4 local_to_world; };
struct ObjectMesh { uint64_t object_id, mesh_id; };
struct Shape { int32_t shape_type; Vec3 points0, points1, points2; };
struct ColliderShape { uint64_t collider_id, object_id; int32_t collider_type; Shape shape; };
struct ColliderPose { uint64_t collider_id; Matrix4 local_to_world; };
struct ColorRGB { uint8_t r, g, b; };
struct Gizmo3D { uint64_t gizmo_id; Shape simple_geometry; Matrix4 frame_transform; ColorRGB color; };
struct ControllerButtonState { int32_t device; bool buttons[11]; };
struct ControllerPose { int32_t device; Matrix4 transform; };
struct EntityLabelID { uint64_t entity; uint32_t label_len; };
struct EntityLabel { EntityLabelID meta; const char *label; };
struct Mesh { uint64_t mesh_id; Slice vertices, indices; };

struct FrameDimension { uint32_t width, height; };
struct ImageDescriptor { uint8_t track; int32_t format; FrameDimension dimensions; uint32_t image_data_length; };
struct ImageData { ImageDescriptor descriptor; Slice data; };
struct Optionu32 { uint32_t t; uint8_t is_some; };
struct FrameMeta { int32_t frame_type; uint32_t frame_id; Optionu32 depends_on; int64_t rendered_time; };
struct VideoFrameDescriptor { int32_t track, format; FrameDimension dimensions; FrameMeta common_meta; };
struct VideoFrame { VideoFrameDescriptor meta; Slice data; };

struct TrackHandle { uint16_t size_of; uint8_t unused1, unused2; uint32_t id; };
struct Descriptor { const char *cls, *prop; uint64_t entity_id, user; uint16_t len; int32_t well_known_type; };
struct WellKnownTypedTrack { TrackHandle track_handle; int32_t track_type; };
struct TrackedWellKnownInfo { const char *cls, *prop; uint64_t entity, user; };
struct RecordingInformation { int64_t duration, first, last; };

template <class T> struct TimeValue { int64_t time; T value; };
template <class T> struct Option { T t; uint8_t is_some; };
struct TimesValues { Slice times, values; };  // every TimesValuesX: {Slice times (i64); Slice values}

#define CHECK_SIZE(T, n) static_assert(sizeof(T) == (n), #T)
#define CHECK_AT(T, f, n) static_assert(offsetof(T, f) == (n), #T "." #f)
CHECK_SIZE(Slice, 16); CHECK_SIZE(UserAtTime, 16); CHECK_SIZE(UserInTimeRange, 24);
CHECK_SIZE(LoggerConfiguration, 8); CHECK_SIZE(LogMessage, 32); CHECK_AT(LogMessage, line, 24);
CHECK_SIZE(Version, 16); CHECK_AT(Version, build, 8);
CHECK_SIZE(Vec3, 12); CHECK_SIZE(Point2, 8); CHECK_SIZE(Matrix4, 64); CHECK_SIZE(Quaternion, 16);
CHECK_SIZE(Ray, 24); CHECK_SIZE(CameraPose, 64); CHECK_SIZE(Stereo, 128); CHECK_SIZE(CombinedGaze, 24);
CHECK_SIZE(BinocularGaze, 48); CHECK_SIZE(DeviceTimestamp, 8); CHECK_SIZE(ConvergenceDistance, 4);
CHECK_SIZE(PositionGuide, 16); CHECK_SIZE(PupilSize, 8); CHECK_SIZE(EntrancePupil, 24); CHECK_SIZE(BlinkState, 8);
CHECK_SIZE(InstanceLifetime, 16); CHECK_AT(InstanceLifetime, enabled, 8);
CHECK_SIZE(ObjectPose, 72); CHECK_AT(ObjectPose, local_to_world, 8); CHECK_SIZE(ObjectMesh, 16);
CHECK_SIZE(Shape, 40); CHECK_AT(Shape, points1, 16);
CHECK_SIZE(ColliderShape, 64); CHECK_AT(ColliderShape, collider_type, 16); CHECK_AT(ColliderShape, shape, 20);
CHECK_SIZE(ColliderPose, 72); CHECK_SIZE(ColorRGB, 3);
CHECK_SIZE(Gizmo3D, 120); CHECK_AT(Gizmo3D, frame_transform, 48); CHECK_AT(Gizmo3D, color, 112);
CHECK_SIZE(ControllerButtonState, 16); CHECK_SIZE(ControllerPose, 68); CHECK_AT(ControllerPose, transform, 4);
CHECK_SIZE(EntityLabelID, 16); CHECK_SIZE(EntityLabel, 24); CHECK_AT(EntityLabel, label, 16);
CHECK_SIZE(Mesh, 40); CHECK_AT(Mesh, indices, 24);
CHECK_SIZE(FrameDimension, 8); CHECK_SIZE(ImageDescriptor, 20); CHECK_AT(ImageDescriptor, format, 4);
CHECK_AT(ImageDescriptor, image_data_length, 16); CHECK_SIZE(ImageData, 40); CHECK_AT(ImageData, data, 24);
CHECK_SIZE(Optionu32, 8); CHECK_SIZE(FrameMeta, 24); CHECK_AT(FrameMeta, depends_on, 8); CHECK_AT(FrameMeta, rendered_time, 16);
CHECK_SIZE(VideoFrameDescriptor, 40); CHECK_AT(VideoFrameDescriptor, common_meta, 16);
CHECK_SIZE(VideoFrame, 56); CHECK_AT(VideoFrame, data, 40);
CHECK_SIZE(TrackHandle, 8); CHECK_AT(TrackHandle, id, 4);
CHECK_SIZE(Descriptor, 40); CHECK_AT(Descriptor, len, 32); CHECK_AT(Descriptor, well_known_type, 36);
CHECK_SIZE(WellKnownTypedTrack, 12); CHECK_SIZE(TrackedWellKnownInfo, 32); CHECK_SIZE(RecordingInformation, 24);
CHECK_SIZE(TimesValues, 32);
CHECK_SIZE(Option<TimeValue<ConvergenceDistance>>, 24); CHECK_SIZE(Option<TimeValue<BinocularGaze>>, 64);
CHECK_SIZE(Option<TimeValue<CombinedGaze>>, 40); CHECK_SIZE(Option<TimeValue<DeviceTimestamp>>, 24);
CHECK_SIZE(Option<TimeValue<PositionGuide>>, 32); CHECK_SIZE(Option<TimeValue<PupilSize>>, 24);
CHECK_SIZE(Option<TimeValue<BlinkState>>, 24); CHECK_SIZE(Option<TimeValue<EntrancePupil>>, 40);
CHECK_SIZE(Option<BinocularGaze>, 52); CHECK_SIZE(Option<PupilSize>, 12); CHECK_SIZE(Option<ConvergenceDistance>, 8);
CHECK_SIZE(Option<EntrancePupil>, 28); CHECK_SIZE(Option<VideoFrame>, 64); CHECK_SIZE(Option<VideoFrameDescriptor>, 48);
CHECK_AT(Option<VideoFrame>, is_some, 56); CHECK_AT(Option<BinocularGaze>, is_some, 48);

constexpr int32_t Ok = 0, NullPointerPassed = 1, Panic = 2, Failed = 3;  // Error (Failed = Error::Error)
constexpr int32_t LogOff = 0, LogError = 1, LogWarn = 2, LogInfo = 3, LogDebug = 4;  // LogLevel
constexpr int32_t FrameInit = 1, ShapeAABB = 5, ShapeSphere = 6;  // FrameType::Init, ShapeType

// Record kinds, see the format comment above.
enum Kind : uint32_t {
    K_FRAME_NUMBER = 1, K_CAMERA, K_VIEWS, K_PROJECTIONS, K_GAZE_COMBINED, K_GAZE_BINOCULAR,
    K_DEVICE_TIME, K_CONVERGENCE, K_POSITION_GUIDE, K_PUPIL_SIZE, K_ENTRANCE_PUPIL, K_BLINK_STATE,
    K_INSTANCE_LIFETIME, K_OBJECT_POSE, K_OBJECT_MESH, K_MESH, K_ENTITY_LABEL, K_COLLIDER_SHAPE,
    K_COLLIDER_POSE, K_GIZMO, K_IMAGE, K_CONTROLLER_BUTTONS, K_CONTROLLER_POSE, K_VIDEO_FRAME,
    K_GENERIC_DESCRIPTOR, K_GENERIC_DATA, K_END
};
// TrackedData (C# enum values)
enum Tracked : int32_t {
    T_NONE = -1, T_CAMERA = 0, T_VIEWS, T_PROJECTIONS, T_FRAME_NUMBER, T_DEVICE_TIME, T_COMBINED,
    T_BINOCULAR, T_CONVERGENCE, T_POSITION_GUIDE, T_PUPIL, T_BLINK, T_ENTRANCE, T_OBJECTS, T_MESHES,
    T_COLLIDERS, T_IMAGES, T_GIZMOS, T_VIDEOS, T_CONTROLLER_POSE, T_CONTROLLER_BUTTONS
};
// Per kind: element size (0 = variable payload), several elements per record?, TrackedData.
struct KindInfo { uint32_t size; bool many; Tracked tracked; };
static const KindInfo kinds[K_END] = {
    {0, false, T_NONE},
    {sizeof(uint32_t), false, T_FRAME_NUMBER}, {sizeof(CameraPose), false, T_CAMERA},
    {sizeof(Stereo), false, T_VIEWS}, {sizeof(Stereo), false, T_PROJECTIONS},
    {sizeof(CombinedGaze), false, T_COMBINED}, {sizeof(BinocularGaze), false, T_BINOCULAR},
    {sizeof(DeviceTimestamp), false, T_DEVICE_TIME}, {sizeof(ConvergenceDistance), false, T_CONVERGENCE},
    {sizeof(PositionGuide), false, T_POSITION_GUIDE}, {sizeof(PupilSize), false, T_PUPIL},
    {sizeof(EntrancePupil), false, T_ENTRANCE}, {sizeof(BlinkState), false, T_BLINK},
    {sizeof(InstanceLifetime), true, T_OBJECTS}, {sizeof(ObjectPose), true, T_OBJECTS},
    {sizeof(ObjectMesh), true, T_OBJECTS}, {0, false, T_MESHES}, {0, false, T_OBJECTS},
    {sizeof(ColliderShape), true, T_COLLIDERS}, {sizeof(ColliderPose), true, T_COLLIDERS},
    {sizeof(Gizmo3D), true, T_GIZMOS}, {0, false, T_IMAGES},
    {sizeof(ControllerButtonState), true, T_CONTROLLER_BUTTONS},
    {sizeof(ControllerPose), true, T_CONTROLLER_POSE}, {0, false, T_VIDEOS},
    {0, false, T_NONE}, {0, false, T_NONE},
};

static const char kMagic[8] = {'O', 'C', 'U', 'M', 'E', 'N', 'I', 'O'};
static const size_t kHeaderSize = 32, kRecordHead = 24, kMaxPayload = 256u << 20;
static const Version kLibraryVersion = {1, 0, 0, 0}, kStreamVersion = {1, 0, 0, 0};

namespace {

// ---------------------------------------------------------------------------------------------
// Logging: kept only after init_logging, handed over and cleared by process_log_messages.

struct Kept { int32_t level; std::string text; const char *file; uint32_t line; };
std::mutex log_mu;
int32_t log_level = -1;  // -1: init_logging not called yet
std::vector<Kept> kept;

__attribute__((format(printf, 4, 5)))
void log_at(int32_t level, const char *file, uint32_t line, const char *fmt, ...)
{
    std::lock_guard<std::mutex> lock(log_mu);
    if (level > log_level || level <= LogOff || kept.size() >= 100000) return;
    char text[1024];
    va_list args;
    va_start(args, fmt);
    vsnprintf(text, sizeof text, fmt, args);
    va_end(args);
    kept.push_back({level, text, file, line});
}
#define LOG(level, ...) log_at(level, __FILE__, __LINE__, __VA_ARGS__)

// Runs an entry point's body, turning a C++ exception (e.g. out of memory) into Panic / an empty
// result instead of letting it cross the C ABI.
template <class R, class F> R guarded(R fallback, F body)
{
    try {
        return body();
    } catch (const std::exception &e) {
        LOG(LogError, "internal failure: %s", e.what());
    } catch (...) {
        LOG(LogError, "internal failure");
    }
    return fallback;
}

// ---------------------------------------------------------------------------------------------
// Bytes and small helpers

using Bytes = std::vector<uint8_t>;
struct Part { const void *data; size_t len; };

template <class T> T get(const uint8_t *p) { T v; memcpy(&v, p, sizeof v); return v; }
template <class T> void put(Bytes &b, const T &v) { auto p = (const uint8_t *)&v; b.insert(b.end(), p, p + sizeof v); }
void put_raw(Bytes &b, const void *d, size_t n) { if (n) b.insert(b.end(), (const uint8_t *)d, (const uint8_t *)d + n); }

uint32_t fnv1a(const uint8_t *p, size_t n)
{
    uint32_t h = 2166136261u;
    for (size_t i = 0; i < n; i++) h = (h ^ p[i]) * 16777619u;
    return h;
}

void put_version(Bytes &b, const Version &v)
{
    b.push_back(v.major), b.push_back(v.minor), b.push_back(v.patch), b.push_back(0);
    put(b, v.build);
}
Version get_version(const uint8_t *p) { return {p[0], p[1], p[2], get<int64_t>(p + 4)}; }
std::string version_text(const Version &v) { return std::to_string(v.major) + "." + std::to_string(v.minor) + "." + std::to_string(v.patch); }

// "host:port" (no '/', port all digits) -> true
bool split_host_port(const char *uri, std::string &host, std::string &port)
{
    std::string s = uri;
    size_t colon = s.rfind(':');
    if (s.find('/') != std::string::npos || colon == std::string::npos || colon == 0 || colon + 1 == s.size())
        return false;
    port = s.substr(colon + 1);
    if (!std::all_of(port.begin(), port.end(), [](char c) { return c >= '0' && c <= '9'; })) return false;
    host = s.substr(0, colon);
    if (host.size() > 2 && host.front() == '[' && host.back() == ']') host = host.substr(1, host.size() - 2);
    return true;
}

void set_nonblocking(int fd) { fcntl(fd, F_SETFL, fcntl(fd, F_GETFL, 0) | O_NONBLOCK); }

// ---------------------------------------------------------------------------------------------
// Math (column-major, m[col * 4 + row])

Matrix4 identity() { Matrix4 m{}; m.m[0] = m.m[5] = m.m[10] = m.m[15] = 1; return m; }

// General 4x4 inverse by cofactors; false (and a zero matrix) when singular.
bool invert(const Matrix4 &in, Matrix4 &out)
{
    const float *m = in.m;
    double inv[16];
    inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
    inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
    inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
    inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
    inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
    inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
    inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
    inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
    inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
    inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
    inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
    inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
    inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
    inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
    inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
    inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];
    double det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
    out = Matrix4{};
    if (det == 0 || !std::isfinite(det)) return false;
    for (int i = 0; i < 16; i++) out.m[i] = (float)(inv[i] / det);
    return true;
}

Vec3 transform(const Matrix4 &a, const Vec3 &v, float w)  // w = 1: point, w = 0: direction
{
    const float *m = a.m;
    return {m[0] * v.x + m[4] * v.y + m[8] * v.z + m[12] * w,
            m[1] * v.x + m[5] * v.y + m[9] * v.z + m[13] * w,
            m[2] * v.x + m[6] * v.y + m[10] * v.z + m[14] * w};
}
Ray transform(const Matrix4 &m, const Ray &r) { return {transform(m, r.origin, 1), transform(m, r.direction, 0)}; }

bool has_nan(const Ray &r)
{
    const float f[6] = {r.origin.x, r.origin.y, r.origin.z, r.direction.x, r.direction.y, r.direction.z};
    return std::any_of(f, f + 6, [](float x) { return std::isnan(x); });
}

// Ray (in the shape's local space) against an AABB (centre points0, full size points1) or a sphere
// (centre points0, diameter points1.x), hit at t >= 0.
bool ray_hits(const Ray &r, const Shape &s)
{
    double o[3] = {r.origin.x, r.origin.y, r.origin.z}, d[3] = {r.direction.x, r.direction.y, r.direction.z};
    double c[3] = {s.points0.x, s.points0.y, s.points0.z}, size[3] = {s.points1.x, s.points1.y, s.points1.z};
    if (s.shape_type == ShapeAABB) {
        double enter = -INFINITY, leave = INFINITY;
        for (int i = 0; i < 3; i++) {
            double lo = c[i] - std::fabs(size[i]) / 2, hi = c[i] + std::fabs(size[i]) / 2;
            if (d[i] == 0) {
                if (o[i] < lo || o[i] > hi) return false;
                continue;
            }
            double t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
            enter = std::max(enter, std::min(t1, t2));
            leave = std::min(leave, std::max(t1, t2));
        }
        return leave >= std::max(enter, 0.0);
    }
    if (s.shape_type == ShapeSphere) {
        double radius = std::fabs(size[0]) / 2, oc[3] = {o[0] - c[0], o[1] - c[1], o[2] - c[2]};
        double a = d[0] * d[0] + d[1] * d[1] + d[2] * d[2];
        double b = 2 * (oc[0] * d[0] + oc[1] * d[1] + oc[2] * d[2]);
        double cc = oc[0] * oc[0] + oc[1] * oc[1] + oc[2] * oc[2] - radius * radius;
        if (a == 0) return cc <= 0;
        double disc = b * b - 4 * a * cc;
        return disc >= 0 && (-b + std::sqrt(disc)) / (2 * a) >= 0;
    }
    return false;
}

// ---------------------------------------------------------------------------------------------
// Writer

struct Writer {
    std::recursive_mutex mu;
    std::string uri;
    FILE *file = nullptr;
    std::vector<char> file_buffer;
    DataCallback callback = nullptr;
    int listener = -1;
    Bytes pending, stream;  // stream: every byte since the header (TCP clients start at 0)
    struct Client { int fd; size_t sent; std::string name; };
    std::vector<Client> clients;
    struct Track { uint64_t user; uint16_t size; };
    std::map<uint32_t, Track> tracks;
    uint32_t next_track = 1;
};

void append_record(Writer *w, uint32_t kind, uint64_t user, int64_t time, std::initializer_list<Part> parts)
{
    size_t len = 0;
    for (auto &p : parts) len += p.len;
    Bytes &b = w->pending;
    size_t start = b.size();
    put(b, kind), put(b, user), put(b, time), put(b, (uint32_t)len);
    for (auto &p : parts) put_raw(b, p.data, p.len);
    put(b, fnv1a(b.data() + start, b.size() - start));
}

int32_t too_large(Writer *w, uint32_t kind)
{
    LOG(LogError, "record of kind %u for '%s' is too large (limit %zu bytes)", kind, w->uri.c_str(), kMaxPayload);
    return Failed;
}

// Common path of every typed write: null checks, size limit, one record.
int32_t write_record(void *ctx, uint32_t kind, uint64_t user, int64_t time, std::initializer_list<Part> parts)
{
    if (!ctx) return NullPointerPassed;
    uint64_t len = 0;
    for (auto &p : parts) {
        if (p.len && !p.data) return NullPointerPassed;
        len += p.len;
    }
    auto *w = (Writer *)ctx;
    if (len > kMaxPayload) return too_large(w, kind);
    return guarded<int32_t>(Panic, [&] {
        std::lock_guard<std::recursive_mutex> lock(w->mu);
        append_record(w, kind, user, time, parts);
        return Ok;
    });
}

template <class T> int32_t write_one(void *ctx, UserAtTime at, const T *value, uint32_t kind)
{
    if (!value) return NullPointerPassed;
    return write_record(ctx, kind, at.user_id, at.time, {{value, sizeof(T)}});
}

template <class T> int32_t write_many(void *ctx, UserAtTime at, Slice s, uint32_t kind)
{
    if (!ctx) return NullPointerPassed;
    if (s.len == 0) return Ok;  // an empty slice stores nothing
    if (s.len > kMaxPayload / sizeof(T)) return too_large((Writer *)ctx, kind);
    return write_record(ctx, kind, at.user_id, at.time, {{s.data, s.len * sizeof(T)}});
}

void accept_clients(Writer *w)
{
    for (;;) {
        sockaddr_storage addr;
        socklen_t len = sizeof addr;
        int fd = accept(w->listener, (sockaddr *)&addr, &len);
        if (fd < 0) return;
        set_nonblocking(fd);
        char host[NI_MAXHOST] = "?", port[NI_MAXSERV] = "?";
        getnameinfo((sockaddr *)&addr, len, host, sizeof host, port, sizeof port, NI_NUMERICHOST | NI_NUMERICSERV);
        std::string name = std::string(host) + ":" + port;
        LOG(LogInfo, "client %s connected to '%s'", name.c_str(), w->uri.c_str());
        w->clients.push_back({fd, 0, name});
    }
}

// Sends each client what it has not had yet; false if some client still waits for bytes.
bool send_clients(Writer *w)
{
    bool done = true;
    for (auto it = w->clients.begin(); it != w->clients.end();) {
        bool failed = false;
        while (it->sent < w->stream.size()) {
            ssize_t n = send(it->fd, w->stream.data() + it->sent, w->stream.size() - it->sent, MSG_NOSIGNAL | MSG_DONTWAIT);
            if (n > 0) { it->sent += (size_t)n; continue; }
            if (n < 0 && errno == EINTR) continue;
            failed = !(n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK));
            if (failed) LOG(LogWarn, "dropping client %s of '%s': %s", it->name.c_str(), w->uri.c_str(), strerror(errno));
            break;
        }
        if (failed) { close(it->fd); it = w->clients.erase(it); continue; }
        done = done && it->sent == w->stream.size();
        ++it;
    }
    return done;
}

int32_t writer_io(void *ctx, bool flush)
{
    if (!ctx) return NullPointerPassed;
    auto *w = (Writer *)ctx;
    return guarded<int32_t>(Panic, [&] {
        std::lock_guard<std::recursive_mutex> lock(w->mu);
        Bytes out;
        out.swap(w->pending);
        if (w->file) {
            if (!out.empty() && fwrite(out.data(), 1, out.size(), w->file) != out.size()) {
                LOG(LogError, "cannot write to '%s': %s", w->uri.c_str(), strerror(errno));
                return Failed;
            }
            if (flush && fflush(w->file) != 0) {
                LOG(LogError, "cannot flush '%s': %s", w->uri.c_str(), strerror(errno));
                return Failed;
            }
        } else if (w->callback) {
            if (!out.empty()) w->callback(Slice{out.data(), out.size()});
        } else if (w->listener >= 0) {
            w->stream.insert(w->stream.end(), out.begin(), out.end());
            accept_clients(w);
            send_clients(w);
        }
        return Ok;
    });
}

// Emits the header into the pending bytes and hands the writer out.
int32_t writer_new(void **ctx, Writer *w)
{
    w->pending.insert(w->pending.end(), kMagic, kMagic + 8);
    put_version(w->pending, kLibraryVersion);
    put_version(w->pending, kStreamVersion);
    *ctx = w;
    return Ok;
}

// ---------------------------------------------------------------------------------------------
// Connector: the sources (files or one TCP stream) and their headers

struct Source {
    std::string name;
    FILE *file = nullptr;
    int sock = -1;
    FILE *mirror = nullptr;
    Bytes inbox;          // received and not yet parsed
    uint64_t offset = 0;  // stream offset of inbox[0]
    bool header = false, bad = false;
    Version app{}, stream{};

    ~Source()
    {
        if (file) fclose(file);
        if (sock >= 0) close(sock);
        if (mirror) fclose(mirror);
    }

    // Takes in whatever new bytes the source has, without blocking.
    void pull()
    {
        uint8_t chunk[65536];
        if (file) {
            size_t n;
            while ((n = fread(chunk, 1, sizeof chunk, file)) > 0) inbox.insert(inbox.end(), chunk, chunk + n);
            clearerr(file);  // a file still being written is read further by the next call
        }
        while (sock >= 0) {
            ssize_t n = recv(sock, chunk, sizeof chunk, MSG_DONTWAIT);
            if (n < 0 && errno == EINTR) continue;
            if (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK)) break;
            if (n <= 0) {
                if (n < 0) LOG(LogError, "connection to %s failed: %s", name.c_str(), strerror(errno));
                else LOG(LogInfo, "connection to %s closed by the writer", name.c_str());
                close(sock);
                sock = -1;
                break;
            }
            inbox.insert(inbox.end(), chunk, chunk + n);
            if (mirror) fwrite(chunk, 1, (size_t)n, mirror), fflush(mirror);
        }
    }

    // Polls for the header; true once it is read.
    bool poll_header()
    {
        if (header || bad) return header;
        pull();
        if (inbox.size() < kHeaderSize) return false;
        if (memcmp(inbox.data(), kMagic, 8) != 0) {
            LOG(LogError, "%s is not an ocumen stream: bad magic", name.c_str());
            bad = true;
            return false;
        }
        app = get_version(inbox.data() + 8);
        stream = get_version(inbox.data() + 20);
        inbox.erase(inbox.begin(), inbox.begin() + kHeaderSize);
        offset = kHeaderSize;
        LOG(LogDebug, "%s: app version %s, stream version %s", name.c_str(), version_text(app).c_str(), version_text(stream).c_str());
        return header = true;
    }
};

struct Connector { std::vector<std::unique_ptr<Source>> sources; };
struct MultipleFiles { std::vector<std::string> paths; };

std::unique_ptr<Source> open_file_source(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) {
        LOG(LogError, "cannot open file %s: %s", path, strerror(errno));
        return nullptr;
    }
    auto s = std::make_unique<Source>();
    s->name = path;
    s->file = f;
    return s;
}

// Non-blocking connect with a ~2 s timeout; -1 (logged) on failure.
int connect_to(const std::string &host, const std::string &port, const char *uri)
{
    addrinfo hints{}, *found = nullptr;
    hints.ai_socktype = SOCK_STREAM;
    int rc = getaddrinfo(host.c_str(), port.c_str(), &hints, &found);
    if (rc != 0) {
        LOG(LogError, "cannot resolve %s: %s", uri, gai_strerror(rc));
        return -1;
    }
    int fd = -1, err = 0;
    for (addrinfo *a = found; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0) { err = errno; continue; }
        set_nonblocking(fd);
        if (connect(fd, a->ai_addr, a->ai_addrlen) != 0) {
            err = errno;
            if (err == EINPROGRESS) {
                pollfd p = {fd, POLLOUT, 0};
                socklen_t len = sizeof err;
                int ready = poll(&p, 1, 2000);
                if (ready == 0) err = ETIMEDOUT;
                else if (ready < 0 || getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len) != 0) err = errno;
            }
            if (err != 0) { close(fd); fd = -1; }
        }
    }
    freeaddrinfo(found);
    if (fd < 0) LOG(LogError, "cannot connect to %s: %s", uri, strerror(err));
    return fd;
}

// ---------------------------------------------------------------------------------------------
// Reader: records per source, per user, per kind, in time order

struct Rec { int64_t time; Bytes p; };
using Track = std::vector<Rec>;

struct GenericDesc { uint32_t track; uint16_t size; int32_t wkt; uint64_t entity, user; std::string cls, prop; };

struct Store {
    std::map<uint64_t, std::map<uint32_t, Track>> users;
    std::deque<GenericDesc> descs;  // a deque: reader handles point at its elements
    std::map<uint32_t, uint16_t> track_sizes;  // generic track id -> element size
};

struct Scratch {
    std::vector<int64_t> times;
    Bytes bytes;
    std::deque<std::string> strings;
    template <class T> void add(const T &v) { put(bytes, v); }
    void add_raw(const uint8_t *p, size_t n) { put_raw(bytes, p, n); }
    template <class T> Slice slice() const { return {bytes.empty() ? nullptr : bytes.data(), bytes.size() / sizeof(T)}; }
    Slice time_slice() const { return {times.empty() ? nullptr : times.data(), times.size()}; }
    const char *str(const std::string &s) { return strings.emplace_back(s).c_str(); }
};

struct ReaderHandle { size_t source; const GenericDesc *desc; };

struct Reader {
    Connector *con;
    ErrorCallback on_error = nullptr;
    void *error_ctx = nullptr;
    std::vector<Store> stores;
    std::vector<bool> reported;
    std::deque<ReaderHandle> handles;  // reader-level generic handle ids are index + 1
    std::map<std::string, Scratch> scratch;

    // One scratch area per query entry point, replaced on that entry point's next call.
    Scratch &fresh(const char *entry)
    {
        Scratch &s = scratch[entry];
        s = Scratch();
        return s;
    }
};

// Parses a generic descriptor payload; false if malformed.
bool parse_desc(const Bytes &p, uint64_t user, GenericDesc &d)
{
    if (p.size() < 28) return false;
    d.track = get<uint32_t>(&p[0]);
    d.size = get<uint16_t>(&p[4]);
    d.wkt = get<int32_t>(&p[8]);
    d.entity = get<uint64_t>(&p[12]);
    d.user = user;
    size_t cls_len = get<uint32_t>(&p[20]);
    if (p.size() < 28 + cls_len) return false;
    size_t prop_len = get<uint32_t>(&p[24 + cls_len]);
    if (p.size() != 28 + cls_len + prop_len) return false;
    d.cls.assign((const char *)&p[24], cls_len);
    d.prop.assign((const char *)&p[28 + cls_len], prop_len);
    return true;
}

// Checks that a payload fits its kind; returns the reason when it does not.
const char *payload_problem(Store &st, uint32_t kind, const Bytes &p)
{
    const KindInfo &k = kinds[kind];
    size_t n = p.size();
    if (k.size) return (k.many ? n > 0 && n % k.size == 0 : n == k.size) ? nullptr : "payload size does not fit its kind";
    switch (kind) {
    case K_MESH:
        return n >= 16 && n == 16 + 12ull * get<uint32_t>(&p[8]) + 4ull * get<uint32_t>(&p[12]) ? nullptr : "bad mesh payload";
    case K_ENTITY_LABEL: return n >= 12 && n == 12ull + get<uint32_t>(&p[8]) ? nullptr : "bad entity label payload";
    case K_IMAGE: return n >= sizeof(ImageDescriptor) ? nullptr : "bad image payload";
    case K_VIDEO_FRAME: return n >= sizeof(VideoFrameDescriptor) ? nullptr : "bad video frame payload";
    case K_GENERIC_DESCRIPTOR: {
        GenericDesc d;
        return parse_desc(p, 0, d) ? nullptr : "bad generic descriptor payload";
    }
    case K_GENERIC_DATA: {
        if (n < 8) return "bad generic data payload";
        auto size = st.track_sizes.find(get<uint32_t>(&p[0]));
        if (size == st.track_sizes.end()) return "generic data for an unknown track";
        uint64_t count = get<uint32_t>(&p[4]);
        return count > 0 && n == 8 + count * (8 + size->second) ? nullptr : "bad generic data payload";
    }
    }
    return "unknown kind";
}

void store_record(Store &st, uint32_t kind, uint64_t user, int64_t time, Bytes &&p)
{
    if (kind == K_GENERIC_DESCRIPTOR) {
        GenericDesc d;
        parse_desc(p, user, d);
        st.track_sizes[d.track] = d.size;
        st.descs.push_back(d);
    }
    Track &t = st.users[user][kind];
    auto at = std::upper_bound(t.begin(), t.end(), time, [](int64_t v, const Rec &r) { return v < r.time; });
    t.insert(at, Rec{time, std::move(p)});  // after equal times: write order is kept
}

// Parses every complete record of a source; false if it met a damaged one.
bool parse_source(Source &src, Store &st)
{
    size_t pos = 0;
    const char *problem = nullptr;
    Bytes &in = src.inbox;
    while (in.size() - pos >= kRecordHead) {
        const uint8_t *r = in.data() + pos;
        uint32_t kind = get<uint32_t>(r), len = get<uint32_t>(r + 20);
        if (kind == 0 || kind >= K_END) { problem = "unknown kind"; break; }
        if (len > kMaxPayload) { problem = "absurd payload length"; break; }
        if (in.size() - pos < kRecordHead + len + 4) break;  // incomplete: wait for more
        if (fnv1a(r, kRecordHead + len) != get<uint32_t>(r + kRecordHead + len)) { problem = "bad checksum"; break; }
        Bytes payload(r + kRecordHead, r + kRecordHead + len);
        if ((problem = payload_problem(st, kind, payload))) break;
        store_record(st, kind, get<uint64_t>(r + 4), get<int64_t>(r + 12), std::move(payload));
        pos += kRecordHead + len + 4;
    }
    if (problem) {
        LOG(LogError, "damaged record in %s at offset %llu: %s; the rest of it is not read", src.name.c_str(),
            (unsigned long long)(src.offset + pos), problem);
        src.bad = true;
    }
    in.erase(in.begin(), in.begin() + pos);
    src.offset += pos;
    return !problem;
}

// First file wins: the records of the first source that has any of this kind for this user.
const Track *first_track(Reader *r, uint64_t user, uint32_t kind)
{
    for (auto &st : r->stores) {
        auto u = st.users.find(user);
        if (u == st.users.end()) continue;
        auto k = u->second.find(kind);
        if (k != u->second.end() && !k->second.empty()) return &k->second;
    }
    return nullptr;
}

// Records of a track with first <= time <= last.
std::pair<Track::const_iterator, Track::const_iterator> in_range(const Track &t, int64_t first, int64_t last)
{
    auto lo = std::lower_bound(t.begin(), t.end(), first, [](const Rec &r, int64_t v) { return r.time < v; });
    auto hi = std::upper_bound(t.begin(), t.end(), last, [](int64_t v, const Rec &r) { return v < r.time; });
    return first > last || hi < lo ? std::make_pair(lo, lo) : std::make_pair(lo, hi);
}
std::pair<Track::const_iterator, Track::const_iterator> up_to(const Track &t, int64_t last)
{
    return in_range(t, INT64_MIN, last);
}

// The latest record per id (the payload's leading u64) with time <= last.
std::map<uint64_t, const Rec *> latest_per_id(Reader *r, uint64_t user, uint32_t kind, int64_t last)
{
    std::map<uint64_t, const Rec *> latest;
    if (const Track *t = first_track(r, user, kind))
        for (auto [a, b] = up_to(*t, last); a != b; ++a) latest[get<uint64_t>(a->p.data())] = &*a;
    return latest;
}

// The text of an entity label record (u64 entity, u32 length, bytes).
std::string label_text(const Rec &rec) { return std::string((const char *)rec.p.data() + 12, get<uint32_t>(rec.p.data() + 8)); }

// Every element in range, time order, each with its record's time.
template <class T> TimesValues times_values(void *ctx, const char *entry, UserInTimeRange q, uint32_t kind)
{
    if (!ctx) return {};
    return guarded<TimesValues>({}, [&] {
        auto *r = (Reader *)ctx;
        Scratch &s = r->fresh(entry);
        if (const Track *t = first_track(r, q.user_id, kind))
            for (auto [a, b] = in_range(*t, q.first_inclusive, q.last_inclusive); a != b; ++a) {
                s.times.insert(s.times.end(), a->p.size() / sizeof(T), a->time);
                s.add_raw(a->p.data(), a->p.size());
            }
        return TimesValues{s.time_slice(), s.slice<T>()};
    });
}

// Every element in range, time order, as a plain slice.
template <class T> Slice elements(void *ctx, const char *entry, UserInTimeRange q, uint32_t kind)
{
    return times_values<T>(ctx, entry, q, kind).values;
}

// The last record in range (latest time; among equal times the last written).
template <class T> Option<TimeValue<T>> latest(void *ctx, UserInTimeRange q, uint32_t kind)
{
    Option<TimeValue<T>> out{};
    if (!ctx) return out;
    if (const Track *t = first_track((Reader *)ctx, q.user_id, kind)) {
        auto [a, b] = in_range(*t, q.first_inclusive, q.last_inclusive);
        if (a != b) {
            --b;
            out.t.time = b->time;
            out.t.value = get<T>(b->p.data());
            out.is_some = 1;
        }
    }
    return out;
}

// Video frames of a track, in time order, with the record they come from.
struct Frame { const Rec *rec; VideoFrame frame; };
std::vector<Frame> video_frames(Reader *r, uint64_t user, int32_t track)
{
    std::vector<Frame> out;
    if (const Track *t = first_track(r, user, K_VIDEO_FRAME))
        for (auto &rec : *t) {
            auto d = get<VideoFrameDescriptor>(rec.p.data());
            if (d.track == track)
                out.push_back({&rec, {d, {rec.p.data() + sizeof d, rec.p.size() - sizeof d}}});
        }
    return out;
}

// Generic entries (time, element pointer) of a reader-level handle, time order.
std::vector<std::pair<int64_t, const uint8_t *>> generic_entries(Reader *r, const ReaderHandle &h, int64_t first, int64_t last)
{
    std::vector<std::pair<int64_t, const uint8_t *>> out;
    Store &st = r->stores[h.source];
    auto u = st.users.find(h.desc->user);
    if (u == st.users.end()) return out;
    for (auto &rec : u->second[K_GENERIC_DATA]) {
        if (get<uint32_t>(rec.p.data()) != h.desc->track) continue;
        uint32_t count = get<uint32_t>(rec.p.data() + 4);
        const uint8_t *times = rec.p.data() + 8, *data = times + 8ull * count;
        for (uint32_t i = 0; i < count; i++) {
            int64_t time = get<int64_t>(times + 8ull * i);
            if (time >= first && time <= last) out.push_back({time, data + (size_t)i * h.desc->size});
        }
    }
    std::stable_sort(out.begin(), out.end(), [](auto &a, auto &b) { return a.first < b.first; });
    return out;
}

// The reader-level handle of a descriptor (created on first use).
TrackHandle handle_for(Reader *r, size_t source, const GenericDesc *d)
{
    size_t i = 0;
    while (i < r->handles.size() && !(r->handles[i].source == source && r->handles[i].desc == d)) i++;
    if (i == r->handles.size()) r->handles.push_back({source, d});
    return TrackHandle{d->size, 0, 0, (uint32_t)(i + 1)};
}

const ReaderHandle *find_handle(Reader *r, TrackHandle h)
{
    return h.id >= 1 && h.id <= r->handles.size() ? &r->handles[h.id - 1] : nullptr;
}

// ---------------------------------------------------------------------------------------------
// World view

struct View {
    uint64_t user;
    std::map<uint64_t, ColliderPose> poses;
    std::map<uint64_t, ColliderShape> shapes;
    std::map<uint64_t, std::string> labels;
    std::vector<ColliderPose> pose_list;
    std::vector<EntityLabel> label_list;
    std::vector<uint64_t> looked_at;
    Option<BinocularGaze> gaze{};
    Option<PupilSize> pupil{};
    Option<ConvergenceDistance> convergence{};
    Option<EntrancePupil> entrance{};
    Optionu32 frame{};
    Option<CameraPose> camera{};
};

// Latest single value of a kind at or before time.
template <class T> void keep_latest(Reader *r, uint64_t user, uint32_t kind, int64_t time, Option<T> &out)
{
    auto found = latest<T>(r, UserInTimeRange{user, INT64_MIN, time}, kind);
    out = Option<T>{found.t.value, found.is_some};
}

// Latest element per id at or before time.
template <class T> void keep_per_id(Reader *r, uint64_t user, uint32_t kind, int64_t time, std::map<uint64_t, T> &out)
{
    out.clear();
    if (const Track *t = first_track(r, user, kind))
        for (auto [a, b] = up_to(*t, time); a != b; ++a)
            for (size_t off = 0; off + sizeof(T) <= a->p.size(); off += sizeof(T)) {
                T v = get<T>(a->p.data() + off);
                out[get<uint64_t>(a->p.data() + off)] = v;  // every such T starts with its u64 id
            }
}

// Colliders whose shape, placed by its pose, the world-space ray hits.
std::set<uint64_t> hits(const View &v, const Ray &ray)
{
    std::set<uint64_t> out;
    if (has_nan(ray)) return out;
    for (auto &[id, shape] : v.shapes) {
        auto pose = v.poses.find(id);
        Matrix4 to_local;
        if (pose != v.poses.end() && invert(pose->second.local_to_world, to_local) && ray_hits(transform(to_local, ray), shape.shape))
            out.insert(id);
    }
    return out;
}

}  // namespace

// =============================================================================================
// Exported C ABI

extern "C" {

uint64_t api_guard() { return 975679068151526040ull; }
Version version_ocumen_data() { return kLibraryVersion; }
Version version_low_level_stream() { return kStreamVersion; }

void init_logging(LoggerConfiguration config)
{
    {
        std::lock_guard<std::mutex> lock(log_mu);
        log_level = config.log_level;
    }
    LOG(LogDebug, "logging initialised at level %d", config.log_level);
}

void process_log_messages(LogCallback callback)
{
    std::vector<Kept> taken;
    {
        std::lock_guard<std::mutex> lock(log_mu);
        taken.swap(kept);
    }
    if (callback)
        for (auto &k : taken) callback(LogMessage{k.level, k.text.c_str(), k.file, k.line});
}

// ---- math helpers ----

Matrix4 matrix4_from_translation(float x, float y, float z)
{
    Matrix4 m = identity();
    m.m[12] = x, m.m[13] = y, m.m[14] = z;
    return m;
}

Matrix4 matrix4_from_translation_rotation(const Vec3 *t, const Quaternion *q)
{
    Matrix4 m = identity();
    if (!t || !q) return m;
    float s = q->s, x = q->v.x, y = q->v.y, z = q->v.z;
    float r[3][3] = {{1 - 2 * (y * y + z * z), 2 * (x * y - s * z), 2 * (x * z + s * y)},
                     {2 * (x * y + s * z), 1 - 2 * (x * x + z * z), 2 * (y * z - s * x)},
                     {2 * (x * z - s * y), 2 * (y * z + s * x), 1 - 2 * (x * x + y * y)}};
    for (int col = 0; col < 3; col++)
        for (int row = 0; row < 3; row++) m.m[col * 4 + row] = r[row][col];
    m.m[12] = t->x, m.m[13] = t->y, m.m[14] = t->z;
    return m;
}

Matrix4 matrix4_invert(const Matrix4 *original)
{
    Matrix4 out{};
    if (original) invert(*original, out);  // a singular matrix gives all zeros
    return out;
}

Quaternion quaternion_from_angle_axis(float angle_deg, const Vec3 *axis)
{
    double half = angle_deg * 3.14159265358979323846 / 360.0;
    double len = axis ? std::sqrt((double)axis->x * axis->x + (double)axis->y * axis->y + (double)axis->z * axis->z) : 0;
    if (len == 0 || !std::isfinite(len)) return Quaternion{1, {0, 0, 0}};
    double k = std::sin(half) / len;
    return Quaternion{(float)std::cos(half), {(float)(axis->x * k), (float)(axis->y * k), (float)(axis->z * k)}};
}

// ---- world writer ----

int32_t world_writer_from_uri(void **ctx, const char *uri)
{
    if (!ctx || !uri) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        auto w = std::make_unique<Writer>();
        w->uri = uri;
        std::string host, port;
        if (split_host_port(uri, host, port)) {
            addrinfo hints{}, *found = nullptr;
            hints.ai_socktype = SOCK_STREAM;
            hints.ai_flags = AI_PASSIVE;
            int rc = getaddrinfo(host.c_str(), port.c_str(), &hints, &found);
            if (rc != 0) {
                LOG(LogError, "cannot resolve %s: %s", uri, gai_strerror(rc));
                return Failed;
            }
            int err = 0;
            for (addrinfo *a = found; a && w->listener < 0; a = a->ai_next) {
                int fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol), one = 1;
                if (fd >= 0 && setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one) == 0 &&
                    bind(fd, a->ai_addr, a->ai_addrlen) == 0 && listen(fd, 16) == 0) {
                    set_nonblocking(fd);
                    w->listener = fd;
                } else {
                    err = errno;
                    if (fd >= 0) close(fd);
                }
            }
            freeaddrinfo(found);
            if (w->listener < 0) {
                LOG(LogError, "cannot serve %s: %s", uri, strerror(err));
                return Failed;
            }
            LOG(LogInfo, "world writer serving '%s' over TCP", uri);
        } else {
            w->file = fopen(uri, "wb");
            if (!w->file) {
                LOG(LogError, "cannot open file %s: %s", uri, strerror(errno));
                return Failed;
            }
            w->file_buffer.resize(64 * 1024);
            setvbuf(w->file, w->file_buffer.data(), _IOFBF, w->file_buffer.size());
            LOG(LogInfo, "world writer opened file '%s'", uri);
        }
        return writer_new(ctx, w.release());
    });
}

int32_t world_writer_from_callback(void **ctx, DataCallback callback)
{
    if (!ctx || !callback) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        auto *w = new Writer();
        w->uri = "<callback>";
        w->callback = callback;
        LOG(LogInfo, "world writer opened for a callback");
        return writer_new(ctx, w);
    });
}

int32_t world_writer_handle_io(void *ctx) { return writer_io(ctx, false); }
int32_t world_writer_flush(void *ctx) { return writer_io(ctx, true); }

int32_t world_writer_destroy(void **ctx)
{
    if (!ctx || !*ctx) return NullPointerPassed;
    auto *w = (Writer *)*ctx;
    int32_t result = writer_io(w, true);
    {
        std::lock_guard<std::recursive_mutex> lock(w->mu);
        // TCP: send what can be sent, waiting at most ~1 s for slow clients.
        for (int round = 0; w->listener >= 0 && round < 10; round++) {
            accept_clients(w);
            if (send_clients(w)) break;
            std::vector<pollfd> fds;
            for (auto &c : w->clients)
                if (c.sent < w->stream.size()) fds.push_back({c.fd, POLLOUT, 0});
            if (poll(fds.data(), fds.size(), 100) <= 0) break;
        }
        for (auto &c : w->clients) close(c.fd);
        if (w->listener >= 0) close(w->listener);
        if (w->file && fclose(w->file) != 0) {
            LOG(LogError, "cannot close '%s': %s", w->uri.c_str(), strerror(errno));
            result = Failed;
        }
        LOG(LogInfo, "world writer closed '%s'", w->uri.c_str());
    }
    delete w;
    *ctx = nullptr;
    return result;
}

int32_t world_writer_frame_number(void *c, UserAtTime u, const uint32_t *d) { return write_one(c, u, d, K_FRAME_NUMBER); }
int32_t world_writer_headset_camera(void *c, UserAtTime u, const CameraPose *d) { return write_one(c, u, d, K_CAMERA); }
int32_t world_writer_headset_views(void *c, UserAtTime u, const Stereo *d) { return write_one(c, u, d, K_VIEWS); }
int32_t world_writer_headset_projections(void *c, UserAtTime u, const Stereo *d) { return write_one(c, u, d, K_PROJECTIONS); }
int32_t world_writer_gaze_combined(void *c, UserAtTime u, const CombinedGaze *d) { return write_one(c, u, d, K_GAZE_COMBINED); }
int32_t world_writer_gaze_binocular(void *c, UserAtTime u, const BinocularGaze *d) { return write_one(c, u, d, K_GAZE_BINOCULAR); }
int32_t world_writer_gaze_eye_tracker_device_time(void *c, UserAtTime u, const DeviceTimestamp *d) { return write_one(c, u, d, K_DEVICE_TIME); }
int32_t world_writer_gaze_convergence_distance(void *c, UserAtTime u, const ConvergenceDistance *d) { return write_one(c, u, d, K_CONVERGENCE); }
int32_t world_writer_gaze_position_guide(void *c, UserAtTime u, const PositionGuide *d) { return write_one(c, u, d, K_POSITION_GUIDE); }
int32_t world_writer_gaze_pupil_size_absolute(void *c, UserAtTime u, const PupilSize *d) { return write_one(c, u, d, K_PUPIL_SIZE); }
int32_t world_writer_gaze_entrance_pupil(void *c, UserAtTime u, const EntrancePupil *d) { return write_one(c, u, d, K_ENTRANCE_PUPIL); }

int32_t world_writer_instance_lifetime(void *c, UserAtTime u, Slice s) { return write_many<InstanceLifetime>(c, u, s, K_INSTANCE_LIFETIME); }
int32_t world_writer_object_poses(void *c, UserAtTime u, Slice s) { return write_many<ObjectPose>(c, u, s, K_OBJECT_POSE); }
int32_t world_writer_object_meshes(void *c, UserAtTime u, Slice s) { return write_many<ObjectMesh>(c, u, s, K_OBJECT_MESH); }
int32_t world_writer_collider_geometries(void *c, UserAtTime u, Slice s) { return write_many<ColliderShape>(c, u, s, K_COLLIDER_SHAPE); }
int32_t world_writer_collider_poses(void *c, UserAtTime u, Slice s) { return write_many<ColliderPose>(c, u, s, K_COLLIDER_POSE); }
int32_t world_writer_gizmos_3d(void *c, UserAtTime u, Slice s) { return write_many<Gizmo3D>(c, u, s, K_GIZMO); }
int32_t world_writer_controller_button_state(void *c, UserAtTime u, Slice s) { return write_many<ControllerButtonState>(c, u, s, K_CONTROLLER_BUTTONS); }
int32_t world_writer_controller_poses(void *c, UserAtTime u, Slice s) { return write_many<ControllerPose>(c, u, s, K_CONTROLLER_POSE); }

int32_t world_writer_mesh_data(void *c, UserAtTime u, uint64_t mesh, Slice vertices, Slice indices)
{
    if (!c) return NullPointerPassed;
    if (vertices.len > kMaxPayload || indices.len > kMaxPayload) return too_large((Writer *)c, K_MESH);
    uint32_t nv = (uint32_t)vertices.len, ni = (uint32_t)indices.len;
    return write_record(c, K_MESH, u.user_id, u.time,
                        {{&mesh, 8}, {&nv, 4}, {&ni, 4}, {vertices.data, nv * sizeof(Vec3)}, {indices.data, ni * sizeof(int32_t)}});
}

int32_t world_writer_entity_label(void *c, UserAtTime u, EntityLabelID entity, const char *label)
{
    if (!label) return NullPointerPassed;
    uint32_t len = (uint32_t)strlen(label);  // the string itself; callers leave label_len 0
    return write_record(c, K_ENTITY_LABEL, u.user_id, u.time, {{&entity.entity, 8}, {&len, 4}, {label, len}});
}

int32_t world_writer_image(void *c, UserAtTime u, const ImageDescriptor *image, Slice data)
{
    if (!image) return NullPointerPassed;
    return write_record(c, K_IMAGE, u.user_id, u.time, {{image, sizeof *image}, {data.data, data.len}});
}

int32_t world_writer_video_frame(void *c, uint64_t user_id, const VideoFrameDescriptor *frame, Slice data)
{
    if (!frame) return NullPointerPassed;
    return write_record(c, K_VIDEO_FRAME, user_id, frame->common_meta.rendered_time, {{frame, sizeof *frame}, {data.data, data.len}});
}

int32_t world_writer_generic_descriptor(void *ctx, Descriptor d, TrackHandle *handle)
{
    if (!ctx || !handle) return NullPointerPassed;
    auto *w = (Writer *)ctx;
    return guarded<int32_t>(Panic, [&] {
        std::lock_guard<std::recursive_mutex> lock(w->mu);
        const char *cls = d.cls ? d.cls : "", *prop = d.prop ? d.prop : "";
        uint32_t id = w->next_track, cls_len = (uint32_t)strlen(cls), prop_len = (uint32_t)strlen(prop);
        uint16_t reserved = 0;
        int32_t result = write_record(ctx, K_GENERIC_DESCRIPTOR, d.user, 0,
                                      {{&id, 4}, {&d.len, 2}, {&reserved, 2}, {&d.well_known_type, 4}, {&d.entity_id, 8},
                                       {&cls_len, 4}, {cls, cls_len}, {&prop_len, 4}, {prop, prop_len}});
        if (result != Ok) return result;
        w->tracks[id] = {d.user, d.len};
        w->next_track++;
        *handle = TrackHandle{d.len, 0, 0, id};
        return Ok;
    });
}

int32_t world_writer_generic_data(void *ctx, TrackHandle handle, Slice times, const void *data)
{
    if (!ctx) return NullPointerPassed;
    auto *w = (Writer *)ctx;
    std::lock_guard<std::recursive_mutex> lock(w->mu);
    auto track = w->tracks.find(handle.id);
    if (track == w->tracks.end()) {
        LOG(LogError, "generic data for unknown track handle %u on '%s'", handle.id, w->uri.c_str());
        return Failed;
    }
    if (times.len == 0) return Ok;  // no entries, nothing stored
    if (!times.data) return NullPointerPassed;
    if (times.len > kMaxPayload / (8 + track->second.size)) return too_large(w, K_GENERIC_DATA);
    uint32_t count = (uint32_t)times.len;
    return write_record(ctx, K_GENERIC_DATA, track->second.user, ((const int64_t *)times.data)[0],
                        {{&handle.id, 4}, {&count, 4}, {times.data, count * 8ull}, {data, (size_t)count * track->second.size}});
}

// ---- connector ----

int32_t multiple_files_new(void **ctx)
{
    if (!ctx) return NullPointerPassed;
    *ctx = new MultipleFiles();
    return Ok;
}

int32_t multiple_files_add_file(void *ctx, const char *source)
{
    if (!ctx || !source) return NullPointerPassed;
    ((MultipleFiles *)ctx)->paths.push_back(source);
    return Ok;
}

int32_t multiple_files_destroy(void **ctx)
{
    if (!ctx || !*ctx) return NullPointerPassed;
    delete (MultipleFiles *)*ctx;
    *ctx = nullptr;
    return Ok;
}

int32_t world_connector_from_file(void **ctx, const char *path)
{
    if (!ctx || !path) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        auto source = open_file_source(path);
        if (!source) return Failed;
        auto *c = new Connector();
        c->sources.push_back(std::move(source));
        LOG(LogInfo, "world connector opened file '%s'", path);
        *ctx = c;
        return Ok;
    });
}

int32_t world_connector_from_multiple_files(void **ctx, void *sources)
{
    if (!ctx || !sources) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        auto c = std::make_unique<Connector>();
        for (auto &path : ((MultipleFiles *)sources)->paths) {
            auto source = open_file_source(path.c_str());
            if (!source) return Failed;
            c->sources.push_back(std::move(source));
        }
        if (c->sources.empty()) {
            LOG(LogError, "world connector from multiple files: no files were added");
            return Failed;
        }
        LOG(LogInfo, "world connector opened %zu files", c->sources.size());
        *ctx = c.release();
        return Ok;
    });
}

int32_t world_connector_from_network(void **ctx, const char *uri, const char *mirror_copy)
{
    if (!ctx || !uri) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        std::string host, port;
        if (!split_host_port(uri, host, port)) {
            LOG(LogError, "cannot connect to %s: not a host:port address", uri);
            return Failed;
        }
        auto source = std::make_unique<Source>();
        source->name = uri;
        if (mirror_copy && *mirror_copy && !(source->mirror = fopen(mirror_copy, "wb"))) {
            LOG(LogError, "cannot open mirror file %s: %s", mirror_copy, strerror(errno));
            return Failed;
        }
        if ((source->sock = connect_to(host, port, uri)) < 0) return Failed;
        LOG(LogInfo, "world connector connected to %s", uri);
        auto *c = new Connector();
        c->sources.push_back(std::move(source));
        *ctx = c;
        return Ok;
    });
}

int32_t world_connector_destroy(void **ctx)
{
    if (!ctx || !*ctx) return NullPointerPassed;
    delete (Connector *)*ctx;
    *ctx = nullptr;
    return Ok;
}

int32_t world_connector_connection_state(void *ctx, int32_t *state)
{
    if (!ctx || !state) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        bool ready = true;
        for (auto &s : ((Connector *)ctx)->sources) ready = s->poll_header() && ready;
        *state = ready ? 1 : 0;  // HeadersReady : NotReady
        return Ok;
    });
}

static int32_t header_version(void *ctx, Version *version, bool stream)
{
    if (!ctx || !version) return NullPointerPassed;
    auto *c = (Connector *)ctx;
    Source &s = *c->sources.front();
    if (!guarded<bool>(false, [&] { return s.poll_header(); })) {
        LOG(LogError, "%s: the stream header is not read yet", s.name.c_str());
        return Failed;
    }
    *version = stream ? s.stream : s.app;
    return Ok;
}

int32_t world_connector_app_version(void *ctx, Version *version) { return header_version(ctx, version, false); }
int32_t world_connector_stream_version(void *ctx, Version *version) { return header_version(ctx, version, true); }

int32_t world_connector_check_compatible(void *ctx)
{
    if (!ctx) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        for (auto &s : ((Connector *)ctx)->sources) {
            if (!s->poll_header()) {
                LOG(LogError, "%s: cannot check compatibility, the stream header is not read yet", s->name.c_str());
                return Failed;
            }
            const Version &v = s->stream;
            if (v.major != kStreamVersion.major || v.minor != kStreamVersion.minor || v.patch != kStreamVersion.patch) {
                LOG(LogError, "%s: unsupported stream version %s (this library reads %s)", s->name.c_str(),
                    version_text(v).c_str(), version_text(kStreamVersion).c_str());
                return Failed;
            }
        }
        return Ok;
    });
}

// ---- world reader ----

int32_t world_reader_from_connector(void **ctx, void *connector)
{
    if (!ctx || !connector) return NullPointerPassed;
    return guarded<int32_t>(Panic, [&] {
        auto *r = new Reader();
        r->con = (Connector *)connector;
        r->stores.resize(r->con->sources.size());
        r->reported.resize(r->con->sources.size());
        *ctx = r;
        return Ok;
    });
}

int32_t world_reader_destroy(void **ctx)
{
    if (!ctx || !*ctx) return NullPointerPassed;
    delete (Reader *)*ctx;
    *ctx = nullptr;
    return Ok;
}

void world_reader_set_error_callback(void *ctx, ErrorCallback callback, void *error_ctx)
{
    if (!ctx) return;
    auto *r = (Reader *)ctx;
    r->on_error = callback;
    r->error_ctx = error_ctx;
}

int32_t world_reader_read_incremental(void *ctx)
{
    if (!ctx) return NullPointerPassed;
    auto *r = (Reader *)ctx;
    return guarded<int32_t>(Panic, [&] {
        for (size_t i = 0; i < r->stores.size(); i++) {
            Source &src = *r->con->sources[i];
            if (src.poll_header() && !src.bad) {
                src.pull();
                parse_source(src, r->stores[i]);
            }
            if (src.bad && !r->reported[i]) {  // damaged: report once; records before it stay
                r->reported[i] = true;
                if (r->on_error) r->on_error(Failed, r->error_ctx);
            }
        }
        return Ok;
    });
}

Slice world_reader_list_users(void *ctx)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    std::set<uint64_t> users;
    for (auto &st : r->stores)
        for (auto &u : st.users) users.insert(u.first);
    Scratch &s = r->fresh(__func__);
    for (uint64_t u : users) s.add(u);
    return s.slice<uint64_t>();
}

Slice world_reader_tracked_data(void *ctx, uint64_t user)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    std::set<int32_t> present;
    for (auto &st : r->stores) {
        auto u = st.users.find(user);
        if (u != st.users.end())
            for (auto &[kind, track] : u->second)
                if (!track.empty() && kinds[kind].tracked != T_NONE) present.insert(kinds[kind].tracked);
    }
    Scratch &s = r->fresh(__func__);
    for (int32_t t : present) s.add(t);
    return s.slice<int32_t>();
}

Slice world_reader_track_times(void *ctx, uint64_t user, int32_t tracked)
{
    if (!ctx || tracked < 0) return {};
    auto *r = (Reader *)ctx;
    std::vector<int64_t> times;  // one per record, so a count of records
    for (uint32_t kind = 1; kind < K_END; kind++)
        if (kinds[kind].tracked == tracked)
            if (const Track *t = first_track(r, user, kind))
                for (auto &rec : *t) times.push_back(rec.time);
    std::sort(times.begin(), times.end());
    Scratch &s = r->fresh(__func__);
    s.times = std::move(times);
    return s.time_slice();
}

RecordingInformation world_reader_recording_information(void *ctx)
{
    RecordingInformation info{};
    if (!ctx) return info;
    bool any = false;
    auto see = [&](int64_t t) {
        info.first = any ? std::min(info.first, t) : t;
        info.last = any ? std::max(info.last, t) : t;
        any = true;
    };
    for (auto &st : ((Reader *)ctx)->stores)
        for (auto &u : st.users)
            for (auto &[kind, track] : u.second)
                for (auto &rec : track) {
                    if (kind == K_GENERIC_DESCRIPTOR) continue;
                    if (kind != K_GENERIC_DATA) { see(rec.time); continue; }
                    uint32_t count = get<uint32_t>(rec.p.data() + 4);
                    for (uint32_t i = 0; i < count; i++) see(get<int64_t>(rec.p.data() + 8 + 8ull * i));
                }
    info.duration = info.last - info.first;
    return info;
}

TimesValues world_reader_latest_instance_lifetime_for(void *c, UserInTimeRange q) { return times_values<InstanceLifetime>(c, __func__, q, K_INSTANCE_LIFETIME); }
TimesValues world_reader_latest_object_poses_for(void *c, UserInTimeRange q) { return times_values<ObjectPose>(c, __func__, q, K_OBJECT_POSE); }
TimesValues world_reader_latest_frame_numbers_for(void *c, UserInTimeRange q) { return times_values<uint32_t>(c, __func__, q, K_FRAME_NUMBER); }
TimesValues world_reader_latest_headset_camera_for(void *c, UserInTimeRange q) { return times_values<CameraPose>(c, __func__, q, K_CAMERA); }
TimesValues world_reader_latest_headset_projections_for(void *c, UserInTimeRange q) { return times_values<Stereo>(c, __func__, q, K_PROJECTIONS); }
TimesValues world_reader_latest_headset_views_for(void *c, UserInTimeRange q) { return times_values<Stereo>(c, __func__, q, K_VIEWS); }
TimesValues world_reader_latest_collider_geometries_for(void *c, UserInTimeRange q) { return times_values<ColliderShape>(c, __func__, q, K_COLLIDER_SHAPE); }
TimesValues world_reader_latest_collider_poses_for(void *c, UserInTimeRange q) { return times_values<ColliderPose>(c, __func__, q, K_COLLIDER_POSE); }
TimesValues world_reader_latest_gizmos_3d_for(void *c, UserInTimeRange q) { return times_values<Gizmo3D>(c, __func__, q, K_GIZMO); }
Slice world_reader_latest_controller_button_states_for(void *c, UserInTimeRange q) { return elements<ControllerButtonState>(c, __func__, q, K_CONTROLLER_BUTTONS); }
Slice world_reader_latest_controller_poses_for(void *c, UserInTimeRange q) { return elements<ControllerPose>(c, __func__, q, K_CONTROLLER_POSE); }

Option<TimeValue<CombinedGaze>> world_reader_latest_gaze_combined_for(void *c, UserInTimeRange q) { return latest<CombinedGaze>(c, q, K_GAZE_COMBINED); }
Option<TimeValue<BinocularGaze>> world_reader_latest_gaze_binocular_for(void *c, UserInTimeRange q) { return latest<BinocularGaze>(c, q, K_GAZE_BINOCULAR); }
Option<TimeValue<DeviceTimestamp>> world_reader_latest_gaze_device_time_for(void *c, UserInTimeRange q) { return latest<DeviceTimestamp>(c, q, K_DEVICE_TIME); }
Option<TimeValue<ConvergenceDistance>> world_reader_latest_gaze_convergence_distance_for(void *c, UserInTimeRange q) { return latest<ConvergenceDistance>(c, q, K_CONVERGENCE); }
Option<TimeValue<PositionGuide>> world_reader_latest_gaze_position_guide_for(void *c, UserInTimeRange q) { return latest<PositionGuide>(c, q, K_POSITION_GUIDE); }
Option<TimeValue<PupilSize>> world_reader_latest_gaze_pupil_size_abs_for(void *c, UserInTimeRange q) { return latest<PupilSize>(c, q, K_PUPIL_SIZE); }
Option<TimeValue<BlinkState>> world_reader_latest_gaze_blink_state_for(void *c, UserInTimeRange q) { return latest<BlinkState>(c, q, K_BLINK_STATE); }
Option<TimeValue<EntrancePupil>> world_reader_latest_gaze_entrance_pupil_for(void *c, UserInTimeRange q) { return latest<EntrancePupil>(c, q, K_ENTRANCE_PUPIL); }

// Latest mesh per mesh id with time <= last_inclusive, ascending ids.
Slice world_reader_latest_meshes_for(void *ctx, UserInTimeRange q)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    Scratch &s = r->fresh(__func__);
    for (auto &[id, rec] : latest_per_id(r, q.user_id, K_MESH, q.last_inclusive)) {
        const uint8_t *p = rec->p.data();
        uint32_t nv = get<uint32_t>(p + 8), ni = get<uint32_t>(p + 12);
        s.add(Mesh{id, {nv ? p + 16 : nullptr, nv}, {ni ? p + 16 + 12ull * nv : nullptr, ni}});
    }
    return s.slice<Mesh>();
}

// Latest label per entity with time <= last_inclusive, ascending entity ids.
Slice world_reader_latest_entity_labels_for(void *ctx, UserInTimeRange q)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    Scratch &s = r->fresh(__func__);
    for (auto &[id, rec] : latest_per_id(r, q.user_id, K_ENTITY_LABEL, q.last_inclusive)) {
        const char *label = s.str(label_text(*rec));
        s.add(EntityLabel{{id, (uint32_t)strlen(label)}, label});
    }
    return s.slice<EntityLabel>();
}

// Latest link per object id with time <= last_inclusive, in time order.
TimesValues world_reader_latest_object_meshes_for(void *ctx, UserInTimeRange q)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    std::map<uint64_t, std::pair<int64_t, ObjectMesh>> latest;
    if (const Track *t = first_track(r, q.user_id, K_OBJECT_MESH))
        for (auto [a, b] = up_to(*t, q.last_inclusive); a != b; ++a)
            for (size_t off = 0; off < a->p.size(); off += sizeof(ObjectMesh)) {
                auto m = get<ObjectMesh>(a->p.data() + off);
                latest[m.object_id] = {a->time, m};
            }
    std::vector<std::pair<int64_t, ObjectMesh>> list;
    for (auto &e : latest) list.push_back(e.second);
    std::stable_sort(list.begin(), list.end(), [](auto &a, auto &b) { return a.first < b.first; });
    Scratch &s = r->fresh(__func__);
    for (auto &[time, m] : list) s.times.push_back(time), s.add(m);
    return TimesValues{s.time_slice(), s.slice<ObjectMesh>()};
}

Slice world_reader_image(void *ctx, UserInTimeRange q, uint8_t track)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    Scratch &s = r->fresh(__func__);
    if (const Track *t = first_track(r, q.user_id, K_IMAGE))
        for (auto [a, b] = in_range(*t, q.first_inclusive, q.last_inclusive); a != b; ++a) {
            auto d = get<ImageDescriptor>(a->p.data());
            if (d.track == track) s.add(ImageData{d, {a->p.data() + sizeof d, a->p.size() - sizeof d}});
        }
    return s.slice<ImageData>();
}

Option<VideoFrame> world_reader_video_frame_init_packet(void *ctx, uint64_t user, int32_t track)
{
    Option<VideoFrame> out{};
    if (!ctx) return out;
    for (auto &f : video_frames((Reader *)ctx, user, track))
        if (f.frame.meta.common_meta.frame_type == FrameInit) return {f.frame, 1};
    return out;
}

Slice world_reader_video_frames(void *ctx, UserAtTime q, int32_t track)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    Scratch &s = r->fresh(__func__);
    for (auto &f : video_frames(r, q.user_id, track))
        if (f.frame.meta.common_meta.frame_type != FrameInit && f.rec->time <= q.time) s.add(f.frame);
    return s.slice<VideoFrame>();
}

Option<VideoFrameDescriptor> world_reader_video_frames_meta(void *ctx, UserAtTime q, int32_t track)
{
    Option<VideoFrameDescriptor> out{};
    if (!ctx) return out;
    for (auto &f : video_frames((Reader *)ctx, q.user_id, track))
        if (f.frame.meta.common_meta.frame_type != FrameInit && f.rec->time <= q.time) out = {f.frame.meta, 1};
    return out;
}

Option<VideoFrame> world_reader_video_frame_single_only(void *ctx, UserAtTime q, int32_t track)
{
    Option<VideoFrame> out{};
    if (!ctx) return out;
    for (auto &f : video_frames((Reader *)ctx, q.user_id, track))
        if (f.frame.meta.common_meta.frame_type != FrameInit && f.rec->time == q.time) out = {f.frame, 1};
    return out;
}

int32_t world_reader_generic_descriptor(void *ctx, const char *cls, const char *prop, uint64_t id, uint64_t user, TrackHandle *handle)
{
    if (!ctx || !handle) return NullPointerPassed;
    auto *r = (Reader *)ctx;
    std::string c = cls ? cls : "", p = prop ? prop : "";
    return guarded<int32_t>(Panic, [&] {
        for (size_t i = 0; i < r->stores.size(); i++)
            for (auto &d : r->stores[i].descs)
                if (d.cls == c && d.prop == p && d.entity == id && d.user == user) {
                    *handle = handle_for(r, i, &d);
                    return Ok;
                }
        LOG(LogError, "no generic track '%s'/'%s' for entity %llu of user %llu", c.c_str(), p.c_str(),
            (unsigned long long)id, (unsigned long long)user);
        return Failed;
    });
}

int32_t world_reader_generic_count(void *ctx, TrackHandle handle, int64_t first, int64_t last, uint32_t *count)
{
    if (!ctx || !count) return NullPointerPassed;
    auto *r = (Reader *)ctx;
    const ReaderHandle *h = find_handle(r, handle);
    if (!h) {
        LOG(LogError, "generic count: unknown track handle %u", handle.id);
        return Failed;
    }
    *count = (uint32_t)generic_entries(r, *h, first, last).size();
    return Ok;
}

int32_t world_reader_generic_data(void *ctx, TrackHandle handle, int64_t first, int64_t last, SliceMut times, void *data)
{
    if (!ctx || (times.len && !times.data)) return NullPointerPassed;
    auto *r = (Reader *)ctx;
    const ReaderHandle *h = find_handle(r, handle);
    if (!h) {
        LOG(LogError, "generic data: unknown track handle %u", handle.id);
        return Failed;
    }
    auto entries = generic_entries(r, *h, first, last);
    size_t n = std::min<size_t>(entries.size(), times.len);
    if (n && h->desc->size && !data) return NullPointerPassed;
    for (size_t i = 0; i < n; i++) {
        ((int64_t *)times.data)[i] = entries[i].first;
        if (h->desc->size) memcpy((uint8_t *)data + i * h->desc->size, entries[i].second, h->desc->size);
    }
    return Ok;
}

// Every generic track of the user (first source with each cls/prop/entity), as reader handles.
Slice world_reader_tracked_well_knowns(void *ctx, uint64_t user)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    std::set<std::tuple<std::string, std::string, uint64_t>> seen;
    Scratch &s = r->fresh(__func__);
    for (size_t i = 0; i < r->stores.size(); i++)
        for (auto &d : r->stores[i].descs)
            if (d.user == user && seen.insert({d.cls, d.prop, d.entity}).second)
                s.add(WellKnownTypedTrack{handle_for(r, i, &d), d.wkt});
    return s.slice<WellKnownTypedTrack>();
}

Slice world_reader_tracked_well_knowns_info(void *ctx, TrackHandle handle, uint64_t user)
{
    if (!ctx) return {};
    auto *r = (Reader *)ctx;
    Scratch &s = r->fresh(__func__);
    const ReaderHandle *h = find_handle(r, handle);
    if (h && h->desc->user == user)
        s.add(TrackedWellKnownInfo{s.str(h->desc->cls), s.str(h->desc->prop), h->desc->entity, h->desc->user});
    return s.slice<TrackedWellKnownInfo>();
}

// ---- world view ----

int32_t world_view_for_user(void **ctx, uint64_t user)
{
    if (!ctx) return NullPointerPassed;
    auto *v = new View();
    v->user = user;
    *ctx = v;
    return Ok;
}

int32_t world_view_destroy(void **ctx)
{
    if (!ctx || !*ctx) return NullPointerPassed;
    delete (View *)*ctx;
    *ctx = nullptr;
    return Ok;
}

int32_t world_view_scrub_to(void *ctx, void *reader, int64_t time)
{
    if (!ctx || !reader) return NullPointerPassed;
    auto *v = (View *)ctx;
    auto *r = (Reader *)reader;
    return guarded<int32_t>(Panic, [&] {
        keep_per_id(r, v->user, K_COLLIDER_POSE, time, v->poses);
        keep_per_id(r, v->user, K_COLLIDER_SHAPE, time, v->shapes);
        v->labels.clear();
        for (auto &[id, rec] : latest_per_id(r, v->user, K_ENTITY_LABEL, time)) v->labels[id] = label_text(*rec);
        keep_latest(r, v->user, K_GAZE_BINOCULAR, time, v->gaze);
        keep_latest(r, v->user, K_PUPIL_SIZE, time, v->pupil);
        keep_latest(r, v->user, K_CONVERGENCE, time, v->convergence);
        keep_latest(r, v->user, K_ENTRANCE_PUPIL, time, v->entrance);
        keep_latest(r, v->user, K_CAMERA, time, v->camera);
        Option<uint32_t> frame;
        keep_latest(r, v->user, K_FRAME_NUMBER, time, frame);
        v->frame = Optionu32{frame.t, frame.is_some};
        v->pose_list.clear();
        for (auto &p : v->poses) v->pose_list.push_back(p.second);
        v->label_list.clear();
        for (auto &[id, label] : v->labels) v->label_list.push_back({{id, (uint32_t)strlen(label.c_str())}, label.c_str()});
        return Ok;
    });
}

Slice world_view_collider_poses(void *ctx)
{
    if (!ctx) return {};
    auto &list = ((View *)ctx)->pose_list;
    return {list.empty() ? nullptr : list.data(), list.size()};
}

Slice world_view_entity_labels(void *ctx)
{
    if (!ctx) return {};
    auto &list = ((View *)ctx)->label_list;
    return {list.empty() ? nullptr : list.data(), list.size()};
}

Option<BinocularGaze> world_view_gaze_binocular(void *ctx, int32_t system)
{
    if (!ctx) return {};
    auto *v = (View *)ctx;
    Option<BinocularGaze> gaze = v->gaze;
    if (!gaze.is_some || system == 0) return gaze;  // World: as recorded
    if (system != 1) return {};
    Matrix4 world_to_head = identity();  // Head: through the inverse camera pose
    if (v->camera.is_some) invert(v->camera.t.camera_to_world, world_to_head);
    gaze.t.left = transform(world_to_head, gaze.t.left);
    gaze.t.right = transform(world_to_head, gaze.t.right);
    return gaze;
}

Option<PupilSize> world_view_gaze_pupil_size(void *ctx) { return ctx ? ((View *)ctx)->pupil : Option<PupilSize>{}; }
Option<ConvergenceDistance> world_view_gaze_convergence_distance(void *ctx) { return ctx ? ((View *)ctx)->convergence : Option<ConvergenceDistance>{}; }
Option<EntrancePupil> world_view_gaze_entrance_pupil(void *ctx) { return ctx ? ((View *)ctx)->entrance : Option<EntrancePupil>{}; }
Optionu32 world_view_frame_number(void *ctx) { return ctx ? ((View *)ctx)->frame : Optionu32{}; }

Slice world_view_looked_at(void *ctx, int32_t with_eye)
{
    if (!ctx) return {};
    auto *v = (View *)ctx;
    v->looked_at.clear();
    if (v->gaze.is_some) {
        std::set<uint64_t> left = hits(*v, v->gaze.t.left), right = hits(*v, v->gaze.t.right), out;
        switch (with_eye) {
        case 0: out = left; break;
        case 1: out = right; break;
        case 2: std::set_union(left.begin(), left.end(), right.begin(), right.end(), std::inserter(out, out.end())); break;
        case 3: std::set_intersection(left.begin(), left.end(), right.begin(), right.end(), std::inserter(out, out.end())); break;
        }
        v->looked_at.assign(out.begin(), out.end());
    }
    return {v->looked_at.empty() ? nullptr : v->looked_at.data(), v->looked_at.size()};
}

}  // extern "C"
