/* Stand-in for the coin system's native libraries: the CLS coin API (CLSAPI.dll) and its
   ccTalk link over USB-HID (HIDUSB.dll), as CLS's CLSdriver and Hidapi call them.
   Eight hoppers and a cashbox; coins inserted during an acceptance, and coins jammed in a
   hopper during a payout, are read from files. Two test controls, no part of the device's API,
   take hoppers offline (standinSetOnline, on the coin API) and make the device refuse
   inhibit-mask writes (standinRefuseInhibitMask, on the HID link). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HOPPERS 8
#define QMAX 4096
#define POLL_MAX 256

/* CLS_eventCode */
enum {
    RET_SUCCESS = 0,
    RET_ERROR_API_NOT_STARTED = 0x1000,
    RET_ERROR_DEVICE_NOT_IN_READY_STATE = 0x1004,
    RET_ERROR_DISPENSE_REQUEST_FAILED = 0x2000,
    RET_ERROR_WHILE_DISPENSING_COINS = 0x2002,
    RET_ERROR_ILLEGAL_HOPPER_NO = 0x2003,
    RET_ERROR_ILLEGAL_COIN_TYPE = 0x2004,
    RET_ERROR_UNEXPECTED_STATE_DURING_PAY_IN = 0x3001
};
/* CLS_State */
enum { ST_NONE = 0, ST_STARTUP = 1, ST_READY = 3, ST_DISPENSE = 4, ST_ACCEPTANCE = 5, ST_EMPTY_HOPPER = 16 };

typedef struct { unsigned long due; unsigned long word; } event_t;
typedef struct { event_t e[QMAX]; int n; } queue_t;

static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;

/* coin API side */
static const uint16_t values[HOPPERS] = { 1, 2, 5, 10, 20, 50, 100, 200 }; /* coin type i = hopper i+1 */
static uint16_t level[HOPPERS];
static uint32_t cashbox[HOPPERS];
static int initialized, api_open;
static uint8_t state = ST_NONE;      /* as last reported by an event */
static uint8_t planned = ST_NONE;    /* after every queued event */
static unsigned long tick, last_due;
static uint16_t last_id;
static unsigned long dispensed;
static uint8_t online = 0xFF;        /* hoppers online: bit i = hopper i+1 */
static queue_t qapi, qacc, qdisp, qsys;

/* ccTalk side */
static int hid_open;
static uint8_t eeprom[256];
static uint16_t inhibit_mask = 0xFF00;
static int refuse_mask;              /* inhibit-mask writes still to refuse */
static uint16_t thresholds[HOPPERS][3]; /* float, max, full */
static uint8_t reply[128];
static int reply_ready;

static void init(void)
{
    if (initialized) return;
    initialized = 1;
    for (int i = 0; i < HOPPERS; i++) {
        level[i] = 20;
        thresholds[i][0] = 5;
        thresholds[i][1] = 100;
        thresholds[i][2] = 150;
    }
    eeprom[121] = 1; /* even depletion on */
}

static void push(queue_t *q, unsigned long due, unsigned long word)
{
    if (q->n < QMAX) {
        q->e[q->n].due = due;
        q->e[q->n].word = word;
        q->n++;
    }
    if (due > last_due) last_due = due;
}

/* First poll step after everything already queued; a new operation's first event comes no sooner
   than the second poll from now, as a device takes its time (the driver stores an operation's id
   after the call that starts it returns). */
static unsigned long next_slot(void)
{
    return last_due > tick ? last_due + 1 : tick + 2;
}

static void push_state(unsigned long due, uint8_t s)
{
    push(&qapi, due, (unsigned long)s << 16);
    if (s == ST_READY) push(&qsys, due, 0x8000); /* READY_STATE_ENTERED */
    planned = s;
}

static int new_id(void)
{
    last_id = last_id == 0xFFFF ? 1 : last_id + 1;
    return last_id;
}

static void complete(unsigned long due, int id, unsigned code)
{
    push(&qapi, due, ((unsigned long)code << 16) | (unsigned)id);
}

/* Takes the events that are due, in order; an API state event takes effect as it is handed out. */
static int take(queue_t *q, uint16_t *n, void *out, int wide)
{
    int k = 0, j = 0;
    for (int i = 0; i < q->n; i++) {
        event_t ev = q->e[i];
        if (ev.due <= tick && k < POLL_MAX) {
            if (wide) {
                ((unsigned long *)out)[k++] = ev.word;
                if ((ev.word & 0xFFFF) == 0 && ((ev.word >> 16) & 0xFF00) == 0) state = (uint8_t)(ev.word >> 16);
            } else {
                ((uint16_t *)out)[k++] = (uint16_t)ev.word;
                if (q == &qacc && (ev.word & 0xF000) == 0x4000) { /* coin in: it lands in its hopper */
                    level[(ev.word >> 8) & 0x0F]++;
                }
            }
        } else {
            q->e[j++] = ev;
        }
    }
    q->n = j;
    *n = (uint16_t)k;
    return RET_SUCCESS;
}

/* API events: state changes are stored as (state << 16) with id 0. */
int openApi(void)
{
    pthread_mutex_lock(&mx);
    init();
    api_open = 1;
    unsigned long t = next_slot();
    push_state(t, planned == ST_NONE ? ST_READY : planned);
    push(&qapi, t, 0x0A01UL << 16); /* connected */
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

int closeApi(void)
{
    pthread_mutex_lock(&mx);
    api_open = 0;
    qapi.n = qacc.n = qdisp.n = qsys.n = 0;
    state = planned;
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

#define API_GUARD(fail) pthread_mutex_lock(&mx); init(); if (!api_open) { pthread_mutex_unlock(&mx); return fail; }

int getConnectionStatus(uint8_t *online)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    online[0] = 1;
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

int getDeviceState(uint8_t *s)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    s[0] = state;
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

int pollApiEvents(uint16_t *n, unsigned long *ev)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    tick++;
    int r = take(&qapi, n, ev, 1);
    pthread_mutex_unlock(&mx);
    return r;
}

static int poll16(queue_t *q, uint16_t *n, uint16_t *ev)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    int r = take(q, n, ev, 0);
    pthread_mutex_unlock(&mx);
    return r;
}

int pollAcceptorEvents(uint16_t *n, uint16_t *ev) { return poll16(&qacc, n, ev); }
int pollDispenserEvents(uint16_t *n, uint16_t *ev) { return poll16(&qdisp, n, ev); }
int pollSystemEvents(uint16_t *n, uint16_t *ev) { return poll16(&qsys, n, ev); }

int getOnlineHoppers(uint8_t *mask)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    mask[0] = online;
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

int getDenominationFromHopperNo(uint8_t hop, char *iso, uint16_t *denom, char *mint)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    int r = RET_ERROR_ILLEGAL_HOPPER_NO;
    if (hop >= 1 && hop <= HOPPERS) { denom[0] = values[hop - 1]; r = RET_SUCCESS; }
    pthread_mutex_unlock(&mx);
    return r;
}

int getDenominationFromCoinType(uint8_t coinType, char *iso, uint16_t *denom, char *mint)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    int r = RET_ERROR_ILLEGAL_COIN_TYPE;
    if (coinType < HOPPERS) { denom[0] = values[coinType]; r = RET_SUCCESS; }
    pthread_mutex_unlock(&mx);
    return r;
}

int getHopperInventory(uint8_t hop, uint16_t *inv)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    int r = RET_ERROR_ILLEGAL_HOPPER_NO;
    if (hop >= 1 && hop <= HOPPERS) { inv[0] = level[hop - 1]; r = RET_SUCCESS; }
    pthread_mutex_unlock(&mx);
    return r;
}

int getAmountDispensed(unsigned long *amount)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    amount[0] = dispensed;
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

int getFirmwareVersions(char *out)
{
    API_GUARD(RET_ERROR_API_NOT_STARTED)
    int k = snprintf(out, 1024, "MAIN 2.04\nACCEPTOR 1.07");
    for (int i = 1; i <= HOPPERS; i++) k += snprintf(out + k, 1024 - k, "\nHOPPER%d 1.03", i);
    pthread_mutex_unlock(&mx);
    return RET_SUCCESS;
}

/* Coins jammed in their hopper: each value listed in the file named by CLS_STANDIN_JAMS_FILE
   (default cls_jams.txt in the working folder), e.g. "20", keeps one coin of it from a payout. */
static void read_jams(int *stuck)
{
    const char *path = getenv("CLS_STANDIN_JAMS_FILE");
    FILE *f = fopen(path ? path : "cls_jams.txt", "r");
    long v;
    while (f && fscanf(f, " %ld ,", &v) == 1)
        for (int i = 0; i < HOPPERS; i++)
            if (values[i] == v) stuck[i]++;
    if (f) fclose(f);
}

/* Pays coins[i] from hopper i (at most its level, less its jammed coins; none if it is offline)
   at once; the events follow over two polls: the working state with one dispenser event per
   hopper used, then READY and the completion. With accept_first the device answers as it accepts the command, with the
   working state, and the dispenser events follow a poll later, READY one more after them. */
static int pay(const uint8_t *coins, int toBox, uint8_t working, int accept_first)
{
    if (planned != ST_READY) {
        int id = new_id();
        complete(next_slot(), id, RET_ERROR_DEVICE_NOT_IN_READY_STATE);
        return id;
    }
    int id = new_id(), short_paid = 0, stuck[HOPPERS] = { 0 };
    unsigned long t = next_slot(), p = accept_first ? t + 1 : t;
    read_jams(stuck);
    dispensed = 0;
    push_state(t, working);
    if (accept_first) complete(t, id, RET_SUCCESS);
    for (int i = 0; i < HOPPERS; i++) {
        int have = !(online >> i & 1) ? 0 : level[i] > stuck[i] ? level[i] - stuck[i] : 0;
        int n = coins[i] > have ? have : coins[i];
        if (n < coins[i]) short_paid = 1;
        if (n == 0) continue;
        level[i] -= n;
        if (toBox) cashbox[i] += n;
        else dispensed += (unsigned long)n * values[i];
        push(&qdisp, p, ((unsigned long)(i + 1) << 12) | (unsigned)n); /* hopper i+1 paid n */
    }
    push_state(p + 1, ST_READY);
    if (!accept_first) complete(p + 1, id, short_paid ? RET_ERROR_WHILE_DISPENSING_COINS : RET_SUCCESS);
    return id;
}

int dispenseFromHoppers(const uint8_t *coins)
{
    API_GUARD(-1)
    int id = pay(coins, 0, ST_DISPENSE, 0);
    pthread_mutex_unlock(&mx);
    return id;
}

int dispenseToExternalOverflow(const uint8_t *coins)
{
    API_GUARD(-1)
    int id = pay(coins, 1, ST_DISPENSE, 0);
    pthread_mutex_unlock(&mx);
    return id;
}

static int empty(uint8_t mask, int toBox)
{
    uint8_t coins[HOPPERS];
    for (int i = 0; i < HOPPERS; i++) coins[i] = (mask >> i) & 1 ? (uint8_t)(level[i] > 255 ? 255 : level[i]) : 0;
    return pay(coins, toBox, ST_EMPTY_HOPPER, 0);
}

int emptyHoppers(uint8_t mask)
{
    API_GUARD(-1)
    int id = empty(mask, 0);
    pthread_mutex_unlock(&mx);
    return id;
}

int emptyToExternalOverflow(uint8_t mask)
{
    API_GUARD(-1)
    int id = empty(mask, 1);
    pthread_mutex_unlock(&mx);
    return id;
}

/* The device splits the amount itself, largest coins first; an amount it cannot pay exactly
   is refused and nothing is paid, else it answers on accepting it and pays afterwards. */
int dispenseAmount(unsigned long amount)
{
    API_GUARD(-1)
    uint8_t coins[HOPPERS] = { 0 };
    unsigned long rest = amount;
    for (int i = HOPPERS - 1; i >= 0; i--) {
        unsigned long n = rest / values[i];
        if (n > level[i]) n = level[i];
        if (n > 255) n = 255;
        coins[i] = (uint8_t)n;
        rest -= n * values[i];
    }
    int id;
    if (rest != 0 && planned == ST_READY) {
        id = new_id();
        dispensed = 0;
        complete(next_slot(), id, RET_ERROR_DISPENSE_REQUEST_FAILED);
    } else {
        id = pay(coins, 0, ST_DISPENSE, 1);
    }
    pthread_mutex_unlock(&mx);
    return id;
}

/* Coins dropped in during an acceptance: the values listed in the file named by
   CLS_STANDIN_COINS_FILE (default cls_coins.txt in the working folder), e.g. "100,50". */
int acceptAmount(uint32_t amount)
{
    API_GUARD(-1)
    int id = new_id();
    unsigned long t = next_slot();
    if (planned != ST_READY) {
        complete(t, id, RET_ERROR_DEVICE_NOT_IN_READY_STATE);
        pthread_mutex_unlock(&mx);
        return id;
    }
    push_state(t, ST_ACCEPTANCE);
    complete(t, id, RET_SUCCESS);
    const char *path = getenv("CLS_STANDIN_COINS_FILE");
    FILE *f = fopen(path ? path : "cls_coins.txt", "r");
    unsigned long taken = 0;
    long v;
    while (f && fscanf(f, " %ld ,", &v) == 1) {
        if (amount != 0 && taken >= amount) break; /* the amount is reached: the rest stays out */
        int ct = -1;
        for (int i = 0; i < HOPPERS; i++)
            if (values[i] == v) ct = i;
        if (ct < 0) {
            push(&qacc, ++t, 0xC0C2); /* UNKNOWN_COIN, UNEXPECTED_SHAPE */
            continue;
        }
        if (!(online >> ct & 1)) { /* its hopper is offline */
            push(&qacc, ++t, ((unsigned long)(0x80 | ct) << 8) | 0x81); /* COIN_REJECTED, INHIBIT_OR_HOPPER_FULL */
            continue;
        }
        taken += (unsigned long)v;
        push(&qacc, ++t, ((unsigned long)(0x40 | ct) << 8) | (unsigned)(ct + 1)); /* COIN_ACCEPTED, path */
    }
    if (f) fclose(f);
    pthread_mutex_unlock(&mx);
    return id;
}

int endAcception(void)
{
    API_GUARD(-1)
    int id = new_id();
    unsigned long t = next_slot();
    if (planned != ST_ACCEPTANCE) {
        complete(t, id, RET_ERROR_UNEXPECTED_STATE_DURING_PAY_IN);
    } else {
        push_state(t, ST_READY);
        complete(t, id, RET_SUCCESS);
    }
    pthread_mutex_unlock(&mx);
    return id;
}

int restartDevice(void)
{
    API_GUARD(-1)
    int id = new_id();
    unsigned long t = next_slot();
    push_state(t, ST_STARTUP);
    complete(t, id, RET_SUCCESS);
    push_state(t + 1, ST_READY);
    pthread_mutex_unlock(&mx);
    return id;
}

int setHopperInventory(uint8_t hop, uint16_t coins)
{
    API_GUARD(-1)
    int id = new_id();
    unsigned long t = next_slot();
    if (hop < 1 || hop > HOPPERS) {
        complete(t, id, RET_ERROR_ILLEGAL_HOPPER_NO);
    } else if (planned != ST_READY) {
        complete(t, id, RET_ERROR_DEVICE_NOT_IN_READY_STATE);
    } else {
        level[hop - 1] = coins;
        complete(t, id, RET_SUCCESS);
    }
    pthread_mutex_unlock(&mx);
    return id;
}

/* ---- HIDUSB: ccTalk frames [STX, 1+n, dest, src, header, data[n], checksum] ---- */

uint32_t u32ConnectUSB(uint16_t vid, uint16_t pid)
{
    pthread_mutex_lock(&mx);
    init();
    hid_open = vid == 0x14D4 && pid == 0x0500;
    reply_ready = 0;
    pthread_mutex_unlock(&mx);
    return hid_open ? 0 : 1;
}

uint32_t u32DisconnectUSB(void)
{
    pthread_mutex_lock(&mx);
    hid_open = 0;
    pthread_mutex_unlock(&mx);
    return 0;
}

static void answer(const uint8_t *data, int n)
{
    uint8_t sum = 0;
    memset(reply, 0, sizeof reply);
    reply[0] = 0x02;
    reply[1] = (uint8_t)n;
    reply[2] = 255;
    reply[3] = 1;
    memcpy(reply + 4, data, n);
    for (int i = 0; i < 4 + n; i++) sum += reply[i];
    reply[4 + n] = (uint8_t)(0 - sum);
    reply_ready = 1;
}

uint32_t u32WriteUSB(uint32_t timeout, uint32_t count, const uint8_t *buf, uint32_t *written, uint8_t ignoreErrors)
{
    uint8_t sum = 0, out[16];
    pthread_mutex_lock(&mx);
    if (!hid_open || count < 6 || count > 128 || buf[0] != 0x02 || buf[1] + 5u != count) {
        pthread_mutex_unlock(&mx);
        return 1;
    }
    for (uint32_t i = 0; i < count; i++) sum += buf[i];
    if (sum != 0) { pthread_mutex_unlock(&mx); return 2; }
    *written = count;
    const uint8_t *d = buf + 5;
    int n = buf[1] - 1, hop = n >= 2 ? d[1] : 0;
    reply_ready = 0;
    switch (buf[4]) {
    case 1: case 2: /* enter / exit setup */
        answer(out, 0);
        break;
    case 3: /* EEPROM read: option, p1, p2 */
        if (n >= 3) { out[0] = eeprom[d[2]]; answer(out, 1); }
        break;
    case 4: /* EEPROM write: option, p1, p2, byte */
        if (n >= 4) { eeprom[d[2]] = d[3]; answer(out, 0); }
        break;
    case 32: /* read inhibit mask */
        out[0] = inhibit_mask >> 8;
        out[1] = inhibit_mask & 0xFF;
        answer(out, 2);
        break;
    case 33: /* write inhibit mask: 2, hi, lo; a refused write gets no answer */
        if (refuse_mask > 0) refuse_mask--;
        else if (n >= 3) { inhibit_mask = (uint16_t)(d[1] << 8 | d[2]); answer(out, 0); }
        break;
    case 79: /* acceptor serial number, 18 BCD digits */
        {
            static const uint8_t serial[9] = { 0x20, 0x24, 0x00, 0x14, 0x05, 0x00, 0x00, 0x00, 0x01 };
            memcpy(out, serial, 9);
            answer(out, 9);
        }
        break;
    case 91: /* read hopper thresholds: 1, hopper */
        if (hop >= 1 && hop <= HOPPERS) {
            for (int k = 0; k < 3; k++) { out[2 * k] = thresholds[hop - 1][k] >> 8; out[2 * k + 1] = thresholds[hop - 1][k] & 0xFF; }
            answer(out, 6);
        }
        break;
    case 78: /* write hopper thresholds: 7, hopper, 3 x big-endian */
        if (n >= 8 && hop >= 1 && hop <= HOPPERS) {
            for (int k = 0; k < 3; k++) thresholds[hop - 1][k] = (uint16_t)(d[2 + 2 * k] << 8 | d[3 + 2 * k]);
            answer(out, 0);
        }
        break;
    }
    pthread_mutex_unlock(&mx);
    return 0;
}

uint32_t u32ReadUSB(uint32_t timeout, uint8_t *buf, uint32_t *count, uint8_t ignoreErrors)
{
    pthread_mutex_lock(&mx);
    int ok = hid_open && reply_ready;
    if (ok) {
        uint32_t n = reply[1] + 5u;
        memcpy(buf, reply, n < *count ? n : *count);
        *count = n;
        reply_ready = 0;
    }
    pthread_mutex_unlock(&mx);
    return ok ? 0 : 1; /* no answer: timeout */
}

void standinSetOnline(uint8_t mask)
{
    pthread_mutex_lock(&mx);
    online = mask;
    pthread_mutex_unlock(&mx);
}

void standinRefuseInhibitMask(int n)
{
    pthread_mutex_lock(&mx);
    refuse_mask = n;
    pthread_mutex_unlock(&mx);
}
