/*
 * Stand-in for LORVAZA.dll, the native library of the fingerprint scanner that
 * 003_JALBELIXJALBELIXLibraryFunctions wraps. The device can't be had, so this plain stand-in
 * keeps a scanner's state in memory and answers from it: user data, calibration images by scan
 * area, versions, the last USB error and statistics.
 * Built by gcc as part of the project's build (stubs/stubs.targets).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OK 0
#define ERR_NULL_POINTER -2
#define ERR_PARAMETER -3
#define USER_DATA_SIZE 1024
#define PRODUCTION_DATE 20240115u   /* yyyymmdd */

/* Scan areas: 0 flat (the flag's true), 1 roll (false), then single-finger flat and roll. */
static const uint32_t AREA_W[] = { 640, 320, 256, 256 }, AREA_H[] = { 480, 400, 360, 320 };
#define AREAS (sizeof AREA_W / sizeof *AREA_W)

static unsigned char user_data[USER_DATA_SIZE];
static unsigned char *calibration[AREAS];
static uint32_t usb_error, images_handed_out;

/* Every call leaves its result in the USB error code: 0 after a success. */
static int done(int rc)
{
    usb_error = rc == OK ? 0 : (uint32_t)-rc;
    return rc;
}

int LORVAZA_GetUserDataSize(int *size)
{
    if (!size) return done(ERR_NULL_POINTER);
    *size = USER_DATA_SIZE;
    return done(OK);
}

int LORVAZA_ReadUserData(uint32_t address, uint32_t size, unsigned char *data)
{
    if (!data) return done(ERR_NULL_POINTER);
    if (address > USER_DATA_SIZE || size > USER_DATA_SIZE - address) return done(ERR_PARAMETER);
    memcpy(data, user_data + address, size);
    return done(OK);
}

int LORVAZA_WriteUserData(uint32_t address, uint32_t size, const unsigned char *data)
{
    if (!data) return done(ERR_NULL_POINTER);
    if (address > USER_DATA_SIZE || size > USER_DATA_SIZE - address) return done(ERR_PARAMETER);
    memcpy(user_data + address, data, size);
    return done(OK);
}

int LORVAZA_GetCalibrationImageSize2(uint32_t area, uint32_t *width, uint32_t *height)
{
    if (!width || !height) return done(ERR_NULL_POINTER);
    if (area >= AREAS) return done(ERR_PARAMETER);
    *width = AREA_W[area];
    *height = AREA_H[area];
    return done(OK);
}

int LORVAZA_GetCalibrationImageSize(int flat, uint32_t *width, uint32_t *height)
{
    return LORVAZA_GetCalibrationImageSize2(flat ? 0 : 1, width, height);
}

/* Stores a copy of the area's image; a zero pointer clears it. */
int LORVAZA_SetCalibrationImage2(uint32_t area, const unsigned char *image)
{
    if (area >= AREAS) return done(ERR_PARAMETER);
    free(calibration[area]);
    calibration[area] = NULL;
    if (image) {
        calibration[area] = malloc(AREA_W[area] * AREA_H[area]);
        memcpy(calibration[area], image, AREA_W[area] * AREA_H[area]);
    }
    return done(OK);
}

int LORVAZA_SetCalibrationImage(int flat, const unsigned char *image)
{
    return LORVAZA_SetCalibrationImage2(flat ? 0 : 1, image);
}

/* Gives the stored image back; with none stored the image is blank and the diagnostic is 1. */
int LORVAZA_GetCalibrationImage2(uint32_t area, unsigned char *image, uint32_t *diagnostic)
{
    if (!image || !diagnostic) return done(ERR_NULL_POINTER);
    if (area >= AREAS) return done(ERR_PARAMETER);
    if (calibration[area]) {
        memcpy(image, calibration[area], AREA_W[area] * AREA_H[area]);
        images_handed_out++;
        *diagnostic = 0;
    } else {
        memset(image, 0, AREA_W[area] * AREA_H[area]);
        *diagnostic = 1;
    }
    return done(OK);
}

int LORVAZA_GetCalibrationImage(int flat, unsigned char *image, uint32_t *diagnostic)
{
    return LORVAZA_GetCalibrationImage2(flat ? 0 : 1, image, diagnostic);
}

int LORVAZA_GetUnderlyingLibraryDllVersion(unsigned char *v1, unsigned char *v2, unsigned char *v3,
                                           unsigned char *v4, char *name)
{
    if (!v1 || !v2 || !v3 || !v4 || !name) return done(ERR_NULL_POINTER);
    *v1 = 1;
    *v2 = 0;
    *v3 = 0;
    *v4 = 0;
    strcpy(name, "LORVAZA.dll");
    return done(OK);
}

int LORVAZA_GetUSBErrorCode(uint32_t *code)
{
    if (!code) return ERR_NULL_POINTER;
    *code = usb_error;
    return OK;
}

int LORVAZA_GetScannerStatistics(uint32_t *counter, uint32_t *production_date)
{
    if (!counter || !production_date) return done(ERR_NULL_POINTER);
    *counter = images_handed_out;
    *production_date = PRODUCTION_DATE;
    return done(OK);
}
