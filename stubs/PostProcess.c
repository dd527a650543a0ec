/*
 * Stand-in for the licensed native post-processing library (PostProcess) that
 * iDetector.PostProcess imports. The real library cannot be had here. This one
 * accepts no user code, so every licensed call answers the licence refusal and
 * leaves the pixels alone; the Uninitialize calls answer 0.
 * Built by the test project into libPostProcess.so (not on Windows).
 */
#include <stdint.h>

#define PP_OK 0
#define PP_NOT_LICENSED 4001

typedef struct
{
    int bDoDefect;
    int bDoGain;
    int bDoPreOffset;
    int nImgWidth;
    int nImgHeight;
    int nFpdProdNo;
} OfflineCorrectionInfo;

int SetUserCode(const char *userCode)
{
    (void)userCode;
    return PP_NOT_LICENSED;
}

int InitializeDynamicProcessingByPreviousFrames(uint32_t pixels, float coeff, uint16_t frames)
{
    (void)pixels;
    (void)coeff;
    (void)frames;
    return PP_NOT_LICENSED;
}

int DoDynamicProcessingByPreviousFrames(uint16_t *outImg, const uint16_t *inImg)
{
    (void)outImg;
    (void)inImg;
    return PP_NOT_LICENSED;
}

int UninitializeDynamicProcessingByPreviousFrames(void)
{
    return PP_OK;
}

int InitializeOfflineCorrection(const OfflineCorrectionInfo *info, void **handleSlot)
{
    (void)info;
    (void)handleSlot;
    return PP_NOT_LICENSED;
}

int ApplyOfflineCorrection(void *handle, uint16_t *img, uint16_t *postImg, int postWidth, int postHeight)
{
    (void)handle;
    (void)img;
    (void)postImg;
    (void)postWidth;
    (void)postHeight;
    return PP_NOT_LICENSED;
}

int UninitializeOfflineCorrection(void *handle)
{
    (void)handle;
    return PP_OK;
}
