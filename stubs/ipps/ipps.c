/*
 * Stand-in for Intel IPP 8.0's ipps-8.0.dll: a replacement of the IPP 8.0 signal-processing entry
 * points this project reaches (the 36 of notes/ipps.md §4), not Intel's code. It exports the bare
 * IPP names with C linkage and follows IPP's semantics: forward transforms use e^{-j}, inverse
 * e^{+j}, scaled as the flag says; FIR and biquad IIR states keep their history across calls;
 * NULL specs or pointers return ippStsNullPtrErr (-8) instead of crashing.
 * The transforms are computed by FFTW3 (double precision). FFTW's planner is not thread-safe,
 * so plan creation and destruction are serialised by one mutex; specs may be created and freed
 * on any thread (including the GC finalizer). Each spec owns aligned work buffers, so callers'
 * arrays may have any alignment and may alias (in-place).
 * Built as libipps-8.0.so (stubs/Makefile), which Mono loads for DllImport("ipps-8.0.dll").
 */
#include <fftw3.h>
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef int IppStatus;
typedef unsigned char Ipp8u;
typedef struct { double re, im; } Ipp64fc;
typedef struct { float re, im; } Ipp32fc;

enum { ippStsNoErr = 0, ippStsSizeErr = -6, ippStsNullPtrErr = -8, ippStsMemAllocErr = -9,
       ippStsDivByZeroErr = -10, ippStsFftOrderErr = -15, ippStsFftFlagErr = -16,
       ippStsIIROrderErr = -25, ippStsFIRLenErr = -26,
       ippStsDivByZero = 6, ippStsLnZeroArg = 7, ippStsLnNegArg = 8 };
enum { DIV_FWD_BY_N = 1, DIV_INV_BY_N = 2, DIV_BY_SQRTN = 4, NODIV_BY_ANY = 8 };
enum { ippWinHamming = 2 };

#ifndef M_PI
#define M_PI 3.14159265358979323846
#endif
#define CHECK(c) do { if (!(c)) return ippStsNullPtrErr; } while (0)

static pthread_mutex_t planner = PTHREAD_MUTEX_INITIALIZER;

static void destroy_plan(fftw_plan p)
{
    if (!p) return;
    pthread_mutex_lock(&planner);
    fftw_destroy_plan(p);
    pthread_mutex_unlock(&planner);
}

static int valid_flag(int flag)
{
    return flag == DIV_FWD_BY_N || flag == DIV_INV_BY_N || flag == DIV_BY_SQRTN || flag == NODIV_BY_ANY;
}

static double scale_of(int flag, int n, int inverse)
{
    if (flag == DIV_BY_SQRTN) return 1.0 / sqrt((double)n);
    if (flag == (inverse ? DIV_INV_BY_N : DIV_FWD_BY_N)) return 1.0 / n;
    return 1.0;
}

/* ---- memory ---- */

Ipp8u *ippsMalloc_8u(int len)
{
    void *p = NULL;
    if (len <= 0 || posix_memalign(&p, 64, (size_t)len) != 0) return NULL;
    return p;
}

void ippsFree(void *p) { free(p); }

/* ---- complex transforms: one in-place plan per direction on the spec's own aligned buffer ---- */

typedef struct {
    int n, flag;
    fftw_complex *buf;
    fftw_plan fwd, inv;
} CplxSpec;

static void cplx_free(CplxSpec *s)
{
    if (!s) return;
    destroy_plan(s->fwd);
    destroy_plan(s->inv);
    fftw_free(s->buf);
    free(s);
}

static CplxSpec *cplx_new(int n, int flag)
{
    CplxSpec *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    s->n = n;
    s->flag = flag;
    s->buf = fftw_alloc_complex((size_t)n);
    if (s->buf) {
        pthread_mutex_lock(&planner);
        s->fwd = fftw_plan_dft_1d(n, s->buf, s->buf, FFTW_FORWARD, FFTW_ESTIMATE);
        s->inv = fftw_plan_dft_1d(n, s->buf, s->buf, FFTW_BACKWARD, FFTW_ESTIMATE);
        pthread_mutex_unlock(&planner);
    }
    if (!s->buf || !s->fwd || !s->inv) { cplx_free(s); return NULL; }
    return s;
}

static IppStatus cplx_init(CplxSpec **pp, int n, int flag)
{
    if (!valid_flag(flag)) return ippStsFftFlagErr;
    *pp = cplx_new(n, flag);
    return *pp ? ippStsNoErr : ippStsMemAllocErr;
}

static IppStatus cplx_run(const Ipp64fc *src, Ipp64fc *dst, const CplxSpec *s, int inverse)
{
    CHECK(src && dst && s);
    double k = scale_of(s->flag, s->n, inverse);
    memcpy(s->buf, src, sizeof(fftw_complex) * (size_t)s->n);
    fftw_execute(inverse ? s->inv : s->fwd);
    for (int i = 0; i < s->n; i++) {
        dst[i].re = s->buf[i][0] * k;
        dst[i].im = s->buf[i][1] * k;
    }
    return ippStsNoErr;
}

static IppStatus zero_bufsize(const void *spec, int *pSize)
{
    CHECK(spec && pSize);
    *pSize = 0; /* all work memory lives in the spec; the caller's buffer (maybe NULL) is unused */
    return ippStsNoErr;
}

IppStatus ippsFFTInitAlloc_C_64fc(CplxSpec **pp, int order, int flag, int hint)
{
    CHECK(pp);
    *pp = NULL;
    if (order < 0 || order > 30) return ippStsFftOrderErr;
    return cplx_init(pp, 1 << order, flag);
}
IppStatus ippsFFTGetBufSize_C_64fc(const CplxSpec *p, int *pSize) { return zero_bufsize(p, pSize); }
IppStatus ippsFFTFwd_CToC_64fc(const Ipp64fc *src, Ipp64fc *dst, const CplxSpec *p, Ipp8u *buf) { return cplx_run(src, dst, p, 0); }
IppStatus ippsFFTFree_C_64fc(CplxSpec *p) { CHECK(p); cplx_free(p); return ippStsNoErr; }

IppStatus ippsDFTInitAlloc_C_64fc(CplxSpec **pp, int len, int flag, int hint)
{
    CHECK(pp);
    *pp = NULL;
    if (len < 1) return ippStsSizeErr;
    return cplx_init(pp, len, flag);
}
IppStatus ippsDFTGetBufSize_C_64fc(const CplxSpec *p, int *pSize) { return zero_bufsize(p, pSize); }
IppStatus ippsDFTFwd_CToC_64fc(const Ipp64fc *src, Ipp64fc *dst, const CplxSpec *p, Ipp8u *buf) { return cplx_run(src, dst, p, 0); }
IppStatus ippsDFTInv_CToC_64fc(const Ipp64fc *src, Ipp64fc *dst, const CplxSpec *p, Ipp8u *buf) { return cplx_run(src, dst, p, 1); }
IppStatus ippsDFTFree_C_64fc(CplxSpec *p) { CHECK(p); cplx_free(p); return ippStsNoErr; }

/* ---- Hilbert: analytic signal = IFFT(FFT(x) * H), H = 1 at DC (and N/2), 2 below N/2, 0 above ---- */

IppStatus ippsHilbertInitAlloc_32f32fc(CplxSpec **pp, int len, int hint)
{
    CHECK(pp);
    *pp = NULL;
    if (len < 1) return ippStsSizeErr;
    *pp = cplx_new(len, NODIV_BY_ANY);
    return *pp ? ippStsNoErr : ippStsMemAllocErr;
}

IppStatus ippsHilbert_32f32fc(const float *src, Ipp32fc *dst, CplxSpec *s)
{
    CHECK(src && dst && s);
    int n = s->n;
    for (int i = 0; i < n; i++) { s->buf[i][0] = src[i]; s->buf[i][1] = 0.0; }
    fftw_execute(s->fwd);
    for (int k = 1; k < n; k++) {
        double h = (2 * k < n) ? 2.0 : (2 * k == n) ? 1.0 : 0.0;
        s->buf[k][0] *= h;
        s->buf[k][1] *= h;
    }
    fftw_execute(s->inv);
    for (int i = 0; i < n; i++) {
        dst[i].re = (float)(s->buf[i][0] / n);
        dst[i].im = (float)(s->buf[i][1] / n);
    }
    return ippStsNoErr;
}

IppStatus ippsHilbertFree_32f32fc(CplxSpec *p) { CHECK(p); cplx_free(p); return ippStsNoErr; }

/* ---- real inverse FFT from CCS: X[k] = (src[2k], src[2k+1]) for k = 0..L/2 ---- */

typedef struct {
    int n, flag;
    fftw_complex *spec; /* L/2+1 bins, destroyed by c2r */
    double *time;       /* L samples */
    fftw_plan inv;
} RealSpec;

IppStatus ippsFFTFree_R_64f(RealSpec *s)
{
    CHECK(s);
    destroy_plan(s->inv);
    fftw_free(s->spec);
    fftw_free(s->time);
    free(s);
    return ippStsNoErr;
}

IppStatus ippsFFTInitAlloc_R_64f(RealSpec **pp, int order, int flag, int hint)
{
    CHECK(pp);
    *pp = NULL;
    if (order < 0 || order > 30) return ippStsFftOrderErr;
    if (!valid_flag(flag)) return ippStsFftFlagErr;
    RealSpec *s = calloc(1, sizeof *s);
    if (!s) return ippStsMemAllocErr;
    s->n = 1 << order;
    s->flag = flag;
    s->spec = fftw_alloc_complex((size_t)s->n / 2 + 1);
    s->time = fftw_alloc_real((size_t)s->n);
    if (s->spec && s->time) {
        pthread_mutex_lock(&planner);
        s->inv = fftw_plan_dft_c2r_1d(s->n, s->spec, s->time, FFTW_ESTIMATE);
        pthread_mutex_unlock(&planner);
    }
    if (!s->inv) { ippsFFTFree_R_64f(s); return ippStsMemAllocErr; }
    *pp = s;
    return ippStsNoErr;
}

IppStatus ippsFFTGetBufSize_R_64f(const RealSpec *p, int *pSize) { return zero_bufsize(p, pSize); }

IppStatus ippsFFTInv_CCSToR_64f(const double *src, double *dst, const RealSpec *s, Ipp8u *buf)
{
    CHECK(src && dst && s);
    int n = s->n, half = n / 2;
    double k = scale_of(s->flag, n, 1);
    for (int i = 0; i <= half; i++) {
        s->spec[i][0] = src[2 * i];
        s->spec[i][1] = src[2 * i + 1];
    }
    s->spec[0][1] = 0.0;              /* Im of DC and of Nyquist count as 0 */
    if (n > 1) s->spec[half][1] = 0.0;
    fftw_execute(s->inv);
    for (int i = 0; i < n; i++) dst[i] = s->time[i] * k;
    return ippStsNoErr;
}

/* ---- FIR: band-pass design, filtering with history ---- */

IppStatus ippsWinHamming_64f_I(double *x, int len)
{
    CHECK(x);
    if (len < 3) return ippStsSizeErr;
    for (int i = 0; i < len; i++) x[i] *= 0.54 - 0.46 * cos(2.0 * M_PI * i / (len - 1));
    return ippStsNoErr;
}

/* Windowed ideal band-pass (fLow, fHigh as fractions of fs); doNormal scales the gain at the
 * pass-band centre to 1. Only the Hamming window is reached; other windows leave the taps bare. */
IppStatus ippsFIRGenBandpass_64f(double fLow, double fHigh, double *taps, int L, int win, int doNormal)
{
    CHECK(taps);
    if (L < 5) return ippStsSizeErr;
    for (int i = 0; i < L; i++) {
        double t = i - 0.5 * (L - 1);
        taps[i] = t == 0.0 ? 2.0 * (fHigh - fLow)
                           : (sin(2.0 * M_PI * fHigh * t) - sin(2.0 * M_PI * fLow * t)) / (M_PI * t);
    }
    if (win == ippWinHamming) ippsWinHamming_64f_I(taps, L);
    if (doNormal) {
        double w = M_PI * (fLow + fHigh), re = 0.0, im = 0.0;
        for (int i = 0; i < L; i++) { re += taps[i] * cos(w * i); im -= taps[i] * sin(w * i); }
        double g = hypot(re, im);
        if (g > 0.0) for (int i = 0; i < L; i++) taps[i] /= g;
    }
    return ippStsNoErr;
}

/* The input history and each new chunk sit in line[]: line[0..L-2] = the L-1 previous inputs,
 * line[L-1..L-2+c] = the chunk. y[i] = sum_k taps[k]*line[L-1+i-k]. Long filters use FFT
 * overlap-save on the same line (FFT size m >= 2L, chunks of up to m-L+1 samples). */
typedef struct {
    int L, m, hop;
    double *taps, *line, *out;
    fftw_complex *H, *X;   /* m/2+1 bins: taps spectrum, work spectrum */
    fftw_plan r2c, c2r;
} FIRState;

IppStatus ippsFIRFree_64f(FIRState *s)
{
    CHECK(s);
    destroy_plan(s->r2c);
    destroy_plan(s->c2r);
    fftw_free(s->H); fftw_free(s->X); fftw_free(s->out); fftw_free(s->line);
    free(s->taps); free(s);
    return ippStsNoErr;
}

IppStatus ippsFIRInitAlloc_64f(FIRState **pp, const double *taps, int L, const double *dly)
{
    CHECK(pp && taps);
    *pp = NULL;
    if (L <= 0) return ippStsFIRLenErr;
    FIRState *s = calloc(1, sizeof *s);
    if (!s) return ippStsMemAllocErr;
    s->L = L;
    s->m = 64;
    while (s->m < 2 * L) s->m *= 2;
    s->hop = s->m - L + 1;
    s->taps = malloc(sizeof(double) * L);
    s->line = fftw_alloc_real((size_t)s->m);
    if (!s->taps || !s->line) { ippsFIRFree_64f(s); return ippStsMemAllocErr; }
    memcpy(s->taps, taps, sizeof(double) * L);
    memset(s->line, 0, sizeof(double) * s->m);
    if (dly) memcpy(s->line, dly, sizeof(double) * (L - 1)); /* taken as the past inputs, oldest first */
    if (L >= 64) {
        int nb = s->m / 2 + 1;
        s->H = fftw_alloc_complex(nb);
        s->X = fftw_alloc_complex(nb);
        s->out = fftw_alloc_real(s->m);
        if (!s->H || !s->X || !s->out) { ippsFIRFree_64f(s); return ippStsMemAllocErr; }
        pthread_mutex_lock(&planner);
        s->r2c = fftw_plan_dft_r2c_1d(s->m, s->out, s->X, FFTW_ESTIMATE);
        s->c2r = fftw_plan_dft_c2r_1d(s->m, s->X, s->out, FFTW_ESTIMATE);
        pthread_mutex_unlock(&planner);
        if (!s->r2c || !s->c2r) { ippsFIRFree_64f(s); return ippStsMemAllocErr; }
        memset(s->out, 0, sizeof(double) * s->m);
        memcpy(s->out, taps, sizeof(double) * L);
        fftw_execute_dft_r2c(s->r2c, s->out, s->H);
    }
    *pp = s;
    return ippStsNoErr;
}

IppStatus ippsFIR_64f(const double *src, double *dst, int n, FIRState *s)
{
    CHECK(src && dst && s);
    int L = s->L, m = s->m;
    while (n > 0) {
        int c = n < s->hop ? n : s->hop;
        memcpy(s->line + L - 1, src, sizeof(double) * c);
        if (s->r2c && (double)c * L > 3.0 * m * log2(m)) {
            memset(s->line + L - 1 + c, 0, sizeof(double) * (m - (L - 1 + c)));
            fftw_execute_dft_r2c(s->r2c, s->line, s->X); /* r2c keeps its input */
            for (int k = 0; k <= m / 2; k++) {
                double a = s->X[k][0], b = s->X[k][1], hr = s->H[k][0], hi = s->H[k][1];
                s->X[k][0] = (a * hr - b * hi) / m;
                s->X[k][1] = (a * hi + b * hr) / m;
            }
            fftw_execute_dft_c2r(s->c2r, s->X, s->out);
            memcpy(dst, s->out + L - 1, sizeof(double) * c);
        } else {
            for (int i = 0; i < c; i++) {
                const double *x = s->line + L - 1 + i;
                double acc = 0.0;
                for (int k = 0; k < L; k++) acc += s->taps[k] * x[-k];
                dst[i] = acc;
            }
        }
        memmove(s->line, s->line + c, sizeof(double) * (L - 1));
        src += c; dst += c; n -= c;
    }
    return ippStsNoErr;
}

/* ---- biquad IIR cascade, transposed direct form II, state kept across calls ---- */

typedef struct {
    int nbq;
    double *c;  /* per section b0 b1 b2 a1 a2, normalised by a0 */
    double *z;  /* per section z1 z2 */
} IIRState;

IppStatus ippsIIRFree_64f(IIRState *s)
{
    CHECK(s);
    free(s->c); free(s->z); free(s);
    return ippStsNoErr;
}

IppStatus ippsIIRInitAlloc_BiQuad_64f(IIRState **pp, const double *taps, int numBq, const double *dly)
{
    CHECK(pp && taps);
    *pp = NULL;
    if (numBq <= 0) return ippStsIIROrderErr;
    for (int q = 0; q < numBq; q++) if (taps[6 * q + 3] == 0.0) return ippStsDivByZeroErr;
    IIRState *s = calloc(1, sizeof *s);
    if (!s) return ippStsMemAllocErr;
    s->nbq = numBq;
    s->c = malloc(sizeof(double) * 5 * numBq);
    s->z = calloc(2 * (size_t)numBq, sizeof(double));
    if (!s->c || !s->z) { ippsIIRFree_64f(s); return ippStsMemAllocErr; }
    for (int q = 0; q < numBq; q++) {
        const double *t = taps + 6 * q;
        double *c = s->c + 5 * q;
        c[0] = t[0] / t[3]; c[1] = t[1] / t[3]; c[2] = t[2] / t[3];
        c[3] = t[4] / t[3]; c[4] = t[5] / t[3];
    }
    if (dly) memcpy(s->z, dly, sizeof(double) * 2 * numBq);
    *pp = s;
    return ippStsNoErr;
}

static double iir_step(IIRState *s, double x)
{
    for (int q = 0; q < s->nbq; q++) {
        const double *c = s->c + 5 * q;
        double *z = s->z + 2 * q;
        double y = c[0] * x + z[0];
        z[0] = c[1] * x - c[3] * y + z[1];
        z[1] = c[2] * x - c[4] * y;
        x = y;
    }
    return x;
}

IppStatus ippsIIR_64f(const double *src, double *dst, int len, IIRState *s)
{
    CHECK(src && dst && s);
    for (int i = 0; i < len; i++) dst[i] = iir_step(s, src[i]);
    return ippStsNoErr;
}

IppStatus ippsIIROne_64f(double src, double *dst, IIRState *s)
{
    CHECK(dst && s);
    *dst = iir_step(s, src);
    return ippStsNoErr;
}

/* ---- vector functions ---- */

IppStatus ippsRealToCplx_64f(const double *re, const double *im, Ipp64fc *dst, int len)
{
    CHECK(dst && (re || im));
    for (int i = 0; i < len; i++) {
        dst[i].re = re ? re[i] : 0.0;
        dst[i].im = im ? im[i] : 0.0;
    }
    return ippStsNoErr;
}

IppStatus ippsCartToPolar_64fc(const Ipp64fc *src, double *mag, double *phase, int len)
{
    CHECK(src && mag && phase);
    for (int i = 0; i < len; i++) {
        double re = src[i].re, im = src[i].im;
        mag[i] = hypot(re, im);
        phase[i] = atan2(im, re);
    }
    return ippStsNoErr;
}

IppStatus ippsDivC_64f(const double *src, double val, double *dst, int len)
{
    CHECK(src && dst);
    if (val == 0.0) return ippStsDivByZeroErr;
    for (int i = 0; i < len; i++) dst[i] = src[i] / val;
    return ippStsNoErr;
}

IppStatus ippsDivC_64f_I(double val, double *x, int len) { return ippsDivC_64f(x, val, x, len); }

IppStatus ippsMulC_64f(const double *src, double val, double *dst, int len)
{
    CHECK(src && dst);
    for (int i = 0; i < len; i++) dst[i] = src[i] * val;
    return ippStsNoErr;
}

IppStatus ippsMulC_64f_I(double val, double *x, int len) { return ippsMulC_64f(x, val, x, len); }

IppStatus ippsAbs_64f_I(double *x, int len)
{
    CHECK(x);
    for (int i = 0; i < len; i++) x[i] = fabs(x[i]);
    return ippStsNoErr;
}

IppStatus ippsLn_64f_I(double *x, int len)
{
    CHECK(x);
    IppStatus st = ippStsNoErr;
    for (int i = 0; i < len; i++) {
        if (x[i] < 0.0) st = ippStsLnNegArg;
        else if (x[i] == 0.0 && st == ippStsNoErr) st = ippStsLnZeroArg;
        x[i] = log(x[i]); /* 0 -> -Inf, < 0 -> NaN */
    }
    return st;
}

IppStatus ippsConjFlip_64fc(const Ipp64fc *src, Ipp64fc *dst, int len)
{
    CHECK(src && dst);
    for (int i = 0; i < len / 2; i++) { /* pairwise swap, so src == dst also works */
        Ipp64fc a = src[i], b = src[len - 1 - i];
        dst[i].re = b.re; dst[i].im = -b.im;
        dst[len - 1 - i].re = a.re; dst[len - 1 - i].im = -a.im;
    }
    if (len % 2) { dst[len / 2].re = src[len / 2].re; dst[len / 2].im = -src[len / 2].im; }
    return ippStsNoErr;
}
