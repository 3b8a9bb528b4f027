/*
 * Stand-in for the ArcSoft face engine (libarcsoft_face_engine), which can't be had here: the
 * functions ARCHelper calls, with the struct layouts of ARCSDK.cs. It is a plain engine computed
 * from the pixels: a face is the box of the pixels unlike the background (taken from the border);
 * age, gender and the 3D angles are derived from that box; the 1032-byte feature is an 8-byte header
 * and 256 floats, the normalised grey levels of a 16 x 16 grid over the box; compare gives the cosine
 * of two features mapped to [0,1]. Memory it hands out stays valid until ASFUninitEngine.
 * Activation is the vendor's licence server: this stand-in always refuses it. The device starts
 * never activated, and ASFInitEngine refuses to create an engine until it is; only the tests' own
 * call of StandInSetActivated (a test-only export, called by nothing else) puts it in that state.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MOK 0
#define MERR_INVALID_PARAM 2
#define MERR_UNSUPPORTED_FORMAT 3
#define MERR_ASF_ACTIVATION_FAIL 90114
#define MERR_ASF_NOT_ACTIVATED 90115
#define FORMAT_BGR24 0x201
#define MASK_AGE 0x8
#define MASK_GENDER 0x10
#define MASK_3DANGLE 0x20
#define GRID 16
#define FEATURE_SIZE (8 + GRID * GRID * 4)

typedef struct { int32_t left, top, right, bottom; } MRECT;
typedef struct { MRECT *faceRect; int32_t *faceOrient; int32_t faceNum; int32_t *faceID; } ASF_MultiFaceInfo;
typedef struct { MRECT faceRect; int32_t faceOrient; } ASF_SingleFaceInfo;
typedef struct { int32_t *ageArray; int32_t num; } ASF_AgeInfo;
typedef struct { int32_t *genderArray; int32_t num; } ASF_GenderInfo;
typedef struct { float *roll, *yaw, *pitch; int32_t *status; int32_t num; } ASF_Face3DAngle;
typedef struct { uint8_t *feature; int32_t featureSize; } ASF_FaceFeature;

typedef struct feature_block { struct feature_block *next; uint8_t bytes[FEATURE_SIZE]; } feature_block;

typedef struct {
    int maxFaces;
    MRECT rect;
    int32_t orient, age, gender, status;
    float roll, yaw, pitch;
    int ageNum, genderNum, angleNum;
    feature_block *features;
} engine;

/* Whether this device was activated: process-wide, off until a test sets it. */
static int activated = 0;

/* Test-only: sets the device activated (non-zero) or never activated (0). */
void StandInSetActivated(int on)
{
    activated = on != 0;
}

int ASFActivation(const char *appId, const char *sdkKey)
{
    (void)appId;
    (void)sdkKey;
    return MERR_ASF_ACTIVATION_FAIL;
}

int ASFInitEngine(uint32_t detectMode, int orientPriority, int scale, int maxFaces, int mask, void **pEngine)
{
    (void)detectMode;
    (void)orientPriority;
    (void)mask;
    if (pEngine == NULL || maxFaces < 1 || scale < 2 || scale > 32) {
        return MERR_INVALID_PARAM;
    }
    if (!activated) {
        return MERR_ASF_NOT_ACTIVATED;
    }
    engine *e = calloc(1, sizeof(engine));
    e->maxFaces = maxFaces;
    *pEngine = e;
    return MOK;
}

int ASFUninitEngine(void *pEngine)
{
    engine *e = pEngine;
    if (e == NULL) {
        return MERR_INVALID_PARAM;
    }
    while (e->features != NULL) {
        feature_block *next = e->features->next;
        free(e->features);
        e->features = next;
    }
    free(e);
    return MOK;
}

static const uint8_t *pixel(const uint8_t *img, int width, int x, int y)
{
    return img + (size_t)y * ((width * 3 + 3) / 4 * 4) + (size_t)x * 3;
}

static int grey(const uint8_t *p)
{
    return (p[0] * 114 + p[1] * 587 + p[2] * 299) / 1000;
}

/* Mean colour of the image border: the background. */
static void background(const uint8_t *img, int width, int height, int bg[3])
{
    long sum[3] = { 0, 0, 0 }, n = 0;
    for (int x = 0; x < width; x++) {
        for (int c = 0; c < 3; c++) {
            sum[c] += pixel(img, width, x, 0)[c] + pixel(img, width, x, height - 1)[c];
        }
        n += 2;
    }
    for (int y = 0; y < height; y++) {
        for (int c = 0; c < 3; c++) {
            sum[c] += pixel(img, width, 0, y)[c] + pixel(img, width, width - 1, y)[c];
        }
        n += 2;
    }
    for (int c = 0; c < 3; c++) {
        bg[c] = (int)(sum[c] / n);
    }
}

static int unlike(const uint8_t *p, const int bg[3])
{
    return abs(p[0] - bg[0]) + abs(p[1] - bg[1]) + abs(p[2] - bg[2]) > 90;
}

int ASFDetectFaces(void *pEngine, int width, int height, int format, uint8_t *img, ASF_MultiFaceInfo *faces)
{
    engine *e = pEngine;
    if (e == NULL || img == NULL || faces == NULL || width < 8 || height < 8) {
        return MERR_INVALID_PARAM;
    }
    if (format != FORMAT_BGR24) {
        return MERR_UNSUPPORTED_FORMAT;
    }
    int bg[3];
    background(img, width, height, bg);
    MRECT box = { width, height, -1, -1 };
    for (int y = 1; y < height - 1; y++) {
        for (int x = 1; x < width - 1; x++) {
            if (unlike(pixel(img, width, x, y), bg)) {
                if (x < box.left) box.left = x;
                if (y < box.top) box.top = y;
                if (x > box.right) box.right = x;
                if (y > box.bottom) box.bottom = y;
            }
        }
    }
    memset(faces, 0, sizeof(*faces));
    /* Too small a box (under 1/16 of the shorter side) is noise, not a face. */
    int side = (width < height ? width : height) / 16;
    if (box.right - box.left >= side && box.bottom - box.top >= side) {
        box.right++;
        box.bottom++;
        e->rect = box;
        e->orient = 1;
        faces->faceRect = &e->rect;
        faces->faceOrient = &e->orient;
        faces->faceNum = 1;
    }
    e->ageNum = e->genderNum = e->angleNum = 0;
    return MOK;
}

int ASFProcess(void *pEngine, int width, int height, int format, uint8_t *img, ASF_MultiFaceInfo *faces, int mask)
{
    engine *e = pEngine;
    if (e == NULL || img == NULL || faces == NULL || faces->faceNum < 1 || faces->faceRect == NULL) {
        return MERR_INVALID_PARAM;
    }
    if (format != FORMAT_BGR24) {
        return MERR_UNSUPPORTED_FORMAT;
    }
    MRECT r = faces->faceRect[0];
    if (r.left < 0 || r.top < 0 || r.right > width || r.bottom > height || r.right <= r.left || r.bottom <= r.top) {
        return MERR_INVALID_PARAM;
    }
    int bg[3];
    background(img, width, height, bg);
    double sum[3] = { 0, 0, 0 }, cx = 0, cy = 0, n = 0;
    for (int y = r.top; y < r.bottom; y++) {
        for (int x = r.left; x < r.right; x++) {
            const uint8_t *p = pixel(img, width, x, y);
            if (unlike(p, bg)) {
                for (int c = 0; c < 3; c++) sum[c] += p[c];
                cx += x;
                cy += y;
                n++;
            }
        }
    }
    if (n == 0) {
        return MERR_INVALID_PARAM;
    }
    double w = r.right - r.left, h = r.bottom - r.top;
    if (mask & MASK_AGE) {
        /* Brighter faces read younger: 10 to 70 years. */
        e->age = 70 - (int)((sum[0] * 0.114 + sum[1] * 0.587 + sum[2] * 0.299) / n * 60 / 255);
        e->ageNum = 1;
    }
    if (mask & MASK_GENDER) {
        /* 0 male, 1 female: more red than blue reads female. */
        e->gender = sum[2] > sum[0] ? 1 : 0;
        e->genderNum = 1;
    }
    if (mask & MASK_3DANGLE) {
        /* How far the weight of the face lies off the box centre turns it: up to 90 degrees. */
        e->yaw = (float)((cx / n - (r.left + w / 2)) / w * 180);
        e->pitch = (float)((cy / n - (r.top + h / 2)) / h * 180);
        e->roll = (float)(atan2(h - w, h + w) * 180 / M_PI / 4);
        e->status = fabsf(e->yaw) < 30 && fabsf(e->pitch) < 30 ? 0 : 1;
        e->angleNum = 1;
    }
    return MOK;
}

int ASFGetAge(void *pEngine, ASF_AgeInfo *info)
{
    engine *e = pEngine;
    if (e == NULL || info == NULL || e->ageNum == 0) {
        return MERR_INVALID_PARAM;
    }
    info->ageArray = &e->age;
    info->num = 1;
    return MOK;
}

int ASFGetGender(void *pEngine, ASF_GenderInfo *info)
{
    engine *e = pEngine;
    if (e == NULL || info == NULL || e->genderNum == 0) {
        return MERR_INVALID_PARAM;
    }
    info->genderArray = &e->gender;
    info->num = 1;
    return MOK;
}

int ASFGetFace3DAngle(void *pEngine, ASF_Face3DAngle *info)
{
    engine *e = pEngine;
    if (e == NULL || info == NULL || e->angleNum == 0) {
        return MERR_INVALID_PARAM;
    }
    info->roll = &e->roll;
    info->yaw = &e->yaw;
    info->pitch = &e->pitch;
    info->status = &e->status;
    info->num = 1;
    return MOK;
}

int ASFFaceFeatureExtract(void *pEngine, int width, int height, int format, uint8_t *img, ASF_SingleFaceInfo *face, ASF_FaceFeature *out)
{
    engine *e = pEngine;
    if (e == NULL || img == NULL || face == NULL || out == NULL) {
        return MERR_INVALID_PARAM;
    }
    if (format != FORMAT_BGR24) {
        return MERR_UNSUPPORTED_FORMAT;
    }
    MRECT r = face->faceRect;
    if (r.left < 0 || r.top < 0 || r.right > width || r.bottom > height || r.right - r.left < GRID || r.bottom - r.top < GRID) {
        return MERR_INVALID_PARAM;
    }
    float cells[GRID * GRID];
    double mean = 0, norm = 0;
    for (int gy = 0; gy < GRID; gy++) {
        for (int gx = 0; gx < GRID; gx++) {
            int x0 = r.left + (r.right - r.left) * gx / GRID, x1 = r.left + (r.right - r.left) * (gx + 1) / GRID;
            int y0 = r.top + (r.bottom - r.top) * gy / GRID, y1 = r.top + (r.bottom - r.top) * (gy + 1) / GRID;
            long sum = 0;
            for (int y = y0; y < y1; y++) {
                for (int x = x0; x < x1; x++) {
                    sum += grey(pixel(img, width, x, y));
                }
            }
            cells[gy * GRID + gx] = (float)sum / ((x1 - x0) * (y1 - y0));
            mean += cells[gy * GRID + gx];
        }
    }
    mean /= GRID * GRID;
    for (int i = 0; i < GRID * GRID; i++) {
        cells[i] -= (float)mean;
        norm += cells[i] * cells[i];
    }
    norm = sqrt(norm);
    feature_block *block = calloc(1, sizeof(feature_block));
    memcpy(block->bytes, "FEAT", 4);
    int32_t count = GRID * GRID;
    memcpy(block->bytes + 4, &count, 4);
    for (int i = 0; i < GRID * GRID; i++) {
        float v = norm > 0 ? (float)(cells[i] / norm) : 0;
        memcpy(block->bytes + 8 + i * 4, &v, 4);
    }
    block->next = e->features;
    e->features = block;
    out->feature = block->bytes;
    out->featureSize = FEATURE_SIZE;
    return MOK;
}

int ASFFaceFeatureCompare(void *pEngine, ASF_FaceFeature *f1, ASF_FaceFeature *f2, float *similarity)
{
    if (pEngine == NULL || f1 == NULL || f2 == NULL || similarity == NULL || f1->featureSize != FEATURE_SIZE || f2->featureSize != FEATURE_SIZE
        || memcmp(f1->feature, "FEAT", 4) != 0 || memcmp(f2->feature, "FEAT", 4) != 0) {
        return MERR_INVALID_PARAM;
    }
    double dot = 0;
    for (int i = 0; i < GRID * GRID; i++) {
        float a, b;
        memcpy(&a, f1->feature + 8 + i * 4, 4);
        memcpy(&b, f2->feature + 8 + i * 4, 4);
        dot += (double)a * b;
    }
    if (dot > 1) dot = 1;
    if (dot < -1) dot = -1;
    *similarity = (float)((dot + 1) / 2);
    return MOK;
}
