/*
 * Stand-in for the reader's libdmtx.dll, which is outside code that can't be had here: a small
 * C wrapper that hands the work on to Debian's libdmtx (libdmtx-dev). The reader (001_part) calls
 * its one export, cz_decode.
 *
 * cz_decode finds every DataMatrix symbol in a top-down, tightly packed BGR24 image within about
 * timeout milliseconds and writes them to output as the program reads them: int32 count, then
 * for each symbol int32 length and its bytes, FNC1 written as GS (0x1D). It returns the number
 * of bytes written (4 when nothing was found), or -1 when the image can't be read or the output
 * would pass capacity.
 */
#include <dmtx.h>
#include <stdint.h>
#include <string.h>

static int put_int32(unsigned char *output, int at, int capacity, int32_t value)
{
    if (at < 0 || capacity - at < 4) return -1;
    memcpy(output + at, &value, 4);
    return at + 4;
}

int cz_decode(unsigned char *pixels, int width, int height, int timeout, unsigned char *output, int capacity)
{
    DmtxImage *image;
    DmtxDecode *decode;
    DmtxRegion *region;
    DmtxMessage *message;
    DmtxTime deadline;
    int32_t count = 0;
    int at;

    if (pixels == NULL || output == NULL || width <= 0 || height <= 0) return -1;
    at = put_int32(output, 0, capacity, 0);
    if (at < 0) return -1;
    image = dmtxImageCreate(pixels, width, height, DmtxPack24bppBGR);
    if (image == NULL) return -1;
    dmtxImageSetProp(image, DmtxPropImageFlip, DmtxFlipNone);
    decode = dmtxDecodeCreate(image, 1);
    if (decode == NULL) { dmtxImageDestroy(&image); return -1; }
    dmtxDecodeSetProp(decode, DmtxPropFnc1, 0x1D);
    deadline = dmtxTimeAdd(dmtxTimeNow(), timeout);
    while (at >= 0 && (region = dmtxRegionFindNext(decode, &deadline)) != NULL) {
        message = dmtxDecodeMatrixRegion(decode, region, DmtxUndefined);
        if (message != NULL) {
            int length = (int)message->outputIdx;
            at = put_int32(output, at, capacity, length);
            if (at >= 0 && capacity - at >= length) {
                memcpy(output + at, message->output, length);
                at += length;
                count++;
            } else at = -1;
            dmtxMessageDestroy(&message);
        }
        dmtxRegionDestroy(&region);
    }
    dmtxDecodeDestroy(&decode);
    dmtxImageDestroy(&image);
    if (at < 0) return -1;
    memcpy(output, &count, 4);
    return at;
}
