/* 音声出力デバイス (winmm.dll の waveOut API) のスタンドイン(代役)です。Windows 以外で [DllImport("winmm.dll")] から libwinmm.dll.so として読まれます。
 * NAudio の WaveOutEvent が呼ぶ関数だけを持ちます。waveOutWrite はバッファーをすぐに受け取って WHDR_DONE を付け、
 * 環境変数 WINMM_STUB_OUT がファイルを指していれば、再生したバイトをそこへ追記します。 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2

typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

int waveOutOpen(void **phwo, uintptr_t deviceId, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    *phwo = (void *)1;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(void *hwo, WAVEHDR *header, uint32_t size)
{
    header->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(void *hwo, WAVEHDR *header, uint32_t size)
{
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(void *hwo, WAVEHDR *header, uint32_t size)
{
    const char *path = getenv("WINMM_STUB_OUT");
    FILE *out = path != NULL ? fopen(path, "ab") : NULL;
    if (out != NULL)
    {
        fwrite(header->lpData, 1, header->dwBufferLength, out);
        fclose(out);
    }
    header->dwFlags |= WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutReset(void *hwo)
{
    return MMSYSERR_NOERROR;
}

int waveOutClose(void *hwo)
{
    return MMSYSERR_NOERROR;
}
