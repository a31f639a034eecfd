/*
 * Stand-in for IXMEZAdll_Net_Wrapper.dll, the native slap segmentation library that
 * 002_PelteLio wraps. A real segmentation algorithm can't be had and would outgrow all its
 * callers, so this plain stand-in works its answers out from the image it is given: pixels darker
 * than a threshold are grouped into up to four blobs side by side, one a finger.
 * Built by gcc as part of the project's build (stubs/stubs.targets).
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_BAD_INPUT 1
#define FAST_PROCESSING 1          /* NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA */
#define DIAG_TOO_FEW_FINGERS 1
#define DIAG_TOO_MANY_BLOBS 2
#define PARAMETER_THRESHOLD 1

#pragma pack(push, 1)
typedef struct {
    unsigned char *SegmentImagePtr;
    uint32_t FingerCenterX, FingerCenterY, Quality, Hand, Finger;
    int32_t BoundingBoxL, BoundingBoxR, BoundingBoxT, BoundingBoxB;
    uint32_t PatternValidity, PatternCompleteness, Size;
    int32_t Inclination;
} SEGMENT;

typedef struct { uint32_t FingerCenterX, FingerCenterY, Hand, Finger; } EXTERNAL_INFO;
#pragma pack(pop)

static int threshold = 128;
static unsigned char missing_mask;
static int last_count;
static int last_top[4], last_bottom[4];
static void *rotation_buffer;
static uint32_t rotation_buffer_size;

void IXMEZA_Slap4_MissingFingers(unsigned char mask) { missing_mask = mask & 0x0F; }

int IXMEZA_GetFingerprintCounter(void) { return last_count; }

void IXMEZA_SetInternalParameterValue(int type, int value)
{
    if (type == PARAMETER_THRESHOLD && value > 0 && value <= 256) threshold = value;
}

int IXMEZA_SetRotationBuffer1000DPI(void *buffer, uint32_t size)
{
    rotation_buffer = buffer;
    rotation_buffer_size = buffer ? size : 0;
    return 0;
}

/* Upright fingers have their tips at the top, the middle fingers reaching highest; turned
   upside down, the middle fingers reach lowest. The probability weighs the two arches. */
void IXMEZA_CheckFingerRotation180Degree(int *probability, unsigned char *diagnostic)
{
    double up = 0, down = 0;
    if (last_count < 3) {
        *probability = 0;
        *diagnostic = 1;
        return;
    }
    for (int i = 0; i < last_count; i++) {
        int inner = i > 0 && i < last_count - 1;
        up += inner ? -last_top[i] : last_top[i];
        down += inner ? last_bottom[i] : -last_bottom[i];
    }
    if (up < 0) up = 0;
    if (down < 0) down = 0;
    *probability = up + down > 0 ? (int)(100 * down / (up + down)) : 50;
    *diagnostic = 0;
}

int IXMEZA_ProcessImage(const unsigned char *image, uint32_t sx, uint32_t sy, uint32_t type,
                        uint32_t options, SEGMENT *segments, uint32_t cx, uint32_t cy,
                        uint32_t *count, uint32_t *diagnostic, const EXTERNAL_INFO *hints,
                        uint32_t hint_count, void *processing_diagnostic, uint32_t processing_size)
{
    int left[64], right[64], runs = 0, expected = 4, n, fingers[4], f = 0;
    (void)type; (void)processing_diagnostic; (void)processing_size;
    if (!image || !sx || !sy || !segments || !count || !diagnostic) return ERROR_BAD_INPUT;
    *diagnostic = 0;

    /* Columns holding dark pixels, grouped into runs side by side. */
    for (uint32_t x = 0, in = 0; x <= sx; x++) {
        int dark = 0;
        for (uint32_t y = 0; x < sx && y < sy && !dark; y++) dark = image[y * sx + x] < threshold;
        if (dark && !in && runs < 64) left[runs] = x;
        if (!dark && in && runs < 64) right[runs++] = x - 1;
        in = dark;
    }

    /* The fingers expected, index to little, less those declared missing. */
    for (int i = 0; i < 4; i++)
        if (!(missing_mask & (1 << i))) fingers[f++] = i;
    expected = f;
    /* Keep the widest runs, in their order from left to right. */
    while (runs > expected) {
        int k = 0;
        for (int i = 1; i < runs; i++)
            if (right[i] - left[i] < right[k] - left[k]) k = i;
        memmove(left + k, left + k + 1, (runs - k - 1) * sizeof *left);
        memmove(right + k, right + k + 1, (runs - k - 1) * sizeof *right);
        runs--;
        *diagnostic |= DIAG_TOO_MANY_BLOBS;
    }
    n = runs;
    if (n < expected) *diagnostic |= DIAG_TOO_FEW_FINGERS;

    for (int i = 0; i < n; i++) {
        SEGMENT *s = &segments[i];
        int t = sy, b = -1;
        double area = 0, mx = 0, my = 0, sxx = 0, syy = 0, sxy = 0;
        for (uint32_t y = 0; y < sy; y++)
            for (int x = left[i]; x <= right[i]; x++)
                if (image[y * sx + x] < threshold) {
                    if ((int)y < t) t = y;
                    b = y;
                    area++;
                    mx += x;
                    my += y;
                    sxx += (double)x * x;
                    syy += (double)y * y;
                    sxy += (double)x * y;
                }
        mx /= area;
        my /= area;
        sxx = sxx / area - mx * mx;
        syy = syy / area - my * my;
        sxy = sxy / area - mx * my;
        s->FingerCenterX = (uint32_t)(mx + 0.5);
        s->FingerCenterY = (uint32_t)(my + 0.5);
        s->BoundingBoxL = left[i];
        s->BoundingBoxR = right[i];
        s->BoundingBoxT = t;
        s->BoundingBoxB = b;
        /* Quality: how much of the box the finger fills. */
        s->Quality = (uint32_t)(100 * area / ((right[i] - left[i] + 1) * (b - t + 1)));
        s->Size = (uint32_t)area;
        /* Inclination of the blob's long axis from the vertical, in degrees. */
        s->Inclination = (int32_t)lround(atan2(2 * sxy, syy - sxx) * 90 / M_PI);
        s->PatternCompleteness = (left[i] > 0 && right[i] < (int)sx - 1 && t > 0 && b < (int)sy - 1) ? 100 : 50;
        s->PatternValidity = s->Quality >= 50;
        /* Labels: right hand, index (2) to little (5), unless a hint lies nearer. */
        s->Hand = 0;
        s->Finger = 2 + fingers[i < f ? i : f - 1];
        if (hints && hint_count) {
            uint32_t k = 0;
            double best = -1;
            for (uint32_t j = 0; j < hint_count; j++) {
                double dx = (double)hints[j].FingerCenterX - mx, dy = (double)hints[j].FingerCenterY - my;
                if (best < 0 || dx * dx + dy * dy < best) best = dx * dx + dy * dy, k = j;
            }
            s->Hand = hints[k].Hand;
            s->Finger = hints[k].Finger;
        }
        last_top[i] = t;
        last_bottom[i] = b;
        /* The crop: the finger's box centred in a cx by cy frame on a white ground. */
        if (!(options & FAST_PROCESSING) && s->SegmentImagePtr) {
            int w = right[i] - left[i] + 1, h = b - t + 1;
            int ox = ((int)cx - w) / 2, oy = ((int)cy - h) / 2;
            memset(s->SegmentImagePtr, 255, (size_t)cx * cy);
            for (uint32_t y = 0; y < cy; y++)
                for (uint32_t x = 0; x < cx; x++) {
                    int ix = left[i] + (int)x - ox, iy = t + (int)y - oy;
                    if (ix >= left[i] && ix <= right[i] && iy >= t && iy <= b)
                        s->SegmentImagePtr[y * cx + x] = image[iy * sx + ix];
                }
        }
    }
    last_count = n;
    *count = n;
    return 0;
}
