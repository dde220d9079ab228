/* Stand-in for Windows' winmm (waveIn/waveOut) under Mono on Linux: a machine with no sound
   devices. Every open fails with MMSYSERR_BADDEVICEID, so MicStream and Sound take their own
   fallbacks (the recogniser's default input, SoundPlayer). Built by test.sh and run.sh. */
#define MMSYSERR_BADDEVICEID 2

int waveInGetNumDevs(void) { return 0; }
int waveInGetDevCapsW(void *dev, void *caps, int size) { return MMSYSERR_BADDEVICEID; }
int waveInMessage(void *h, int msg, void *a, void *b) { return MMSYSERR_BADDEVICEID; }
int waveInOpen(void **h, int dev, void *fmt, void *cb, void *inst, int flags) { *h = 0; return MMSYSERR_BADDEVICEID; }
int waveOutOpen(void **h, int dev, void *fmt, void *cb, void *inst, int flags) { *h = 0; return MMSYSERR_BADDEVICEID; }
