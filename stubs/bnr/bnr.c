/* Stand-in for the bill recycler's native driver library (libbnr.so, loaded by
 * BNRNativeWrapper's NativeLibWrapper). It keeps recyclers, a loader and a cashbox with counts,
 * runs the commands the wrapper calls on them and reports through the three callbacks of bnr_Open.
 * Notes a cash-in accepts come from the environment variable BNR_NOTES (comma separated values).
 * standin_Limit(notes, bundles), called by a test, makes a dispense jam (nothing moved) once it
 * would take the device past `notes` more notes, and the customer leave a presented bundle at the
 * outlet (the present times out) after `bundles` more were taken; -1: no limit. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*OperationCompletedCb)(int id, int op, int result, int extendedResult, void *data);
typedef void (*StatusOccuredCb)(int status, int result, int extendedResult, void *data);
typedef void (*IntermediateOccuredCb)(int id, int op, int reason, void *data);

/* Layouts shared with the wrapper (2-byte packing, 64-bit pointers). */
#pragma pack(push, 2)
typedef struct { char code[4]; uint32_t value; uint8_t variant1, variant2; uint16_t padding; } CashType;
typedef struct { uint8_t size, padding; CashType items[14]; } CashTypeList;
typedef struct {
    CashType type; CashTypeList secondary; uint32_t number, kind, cuType; char unitId[20];
    uint32_t initialCount, count, status, extended[5]; void *pcu;
} Lcu;
typedef struct { uint32_t full, high, low, empty; } Threshold;
typedef struct {
    char name[5]; char unitId[20]; uint32_t count; Threshold threshold;
    uint32_t status, thresholdStatus, thresholdMode, lockStatus;
} Pcu;
typedef struct { uint32_t maxSize, size; Lcu items[83]; } LcuList;
typedef struct { uint32_t maxSize, size; Pcu items[10]; } PcuList;
typedef struct { char code[4]; uint32_t exponent; } Currency;
typedef struct { uint32_t unit, count; } Item;
typedef struct { int32_t amount; uint32_t size; Item items[20]; int32_t cashbox; } Denomination;
typedef struct { Currency currency; Denomination denomination; } CashOrder;
typedef struct { uint32_t mixNumber; Denomination denomination; Currency currency; } DispenseRequest;
typedef struct { CashType type; uint32_t enabled, securityLevel; char studyVersion; uint32_t billsetNr; char sensorType; } DenomInfo;
typedef struct { uint32_t maxSize, size; DenomInfo items[61]; } DenomList;
typedef struct { uint32_t position, content, shutter; } PositionStatus;
typedef struct {
    uint32_t device, dispenser, stacker, safeDoor, shutter, transport;
    uint32_t positionMax, positionSize; PositionStatus positions[2];
} CdrStatus;
typedef struct { uint32_t transaction, operation, cashAtBezel; } TransactionStatus;
typedef struct { uint32_t major, minor, service; uint8_t reserved[6]; } FullVersion;
typedef struct { uint32_t id; FullVersion version; uint32_t status, size; uint8_t requirements[320]; } Component;
typedef struct { uint32_t id, size; char name[64]; char description[256]; Component components[20]; uint8_t reserved[2]; } Identification;
#pragma pack(pop)
#pragma pack(push, 1)
typedef struct { uint32_t transportCount; LcuList lcus; PcuList pcus; } CashUnit;
#pragma pack(pop)

_Static_assert(sizeof(Lcu) == 254 && sizeof(Pcu) == 62 && sizeof(CashUnit) == 21722, "cash unit layout");
_Static_assert(sizeof(CashOrder) == 180 && sizeof(DispenseRequest) == 184 && sizeof(DenomList) == 1716, "order layout");
_Static_assert(sizeof(CdrStatus) == 56 && sizeof(Identification) == 7330, "status layout");

enum { API_NOT_OPENED = 1 };
enum {
    XFS_OK = 0, XFS_SEQUENCE = 1010, XFS_INVALID_DATA = 1018, XFS_CANCELED = 1021, XFS_NOT_SUPP = 1022,
    XFS_INVALID_CURRENCY = 6081, XFS_NOT_DISPENSABLE = 6087, XFS_TOO_MANY_ITEMS = 6092,
    XFS_TIMEOUT = 1014, XFS_BILL_JAM = 6073
};
enum {
    OP_RESET = 6101, OP_PARK = 6102, OP_CANCEL_WAITING = 6103, OP_REJECT = 6104, OP_DISPENSE = 6107,
    OP_DENOMINATE = 6108, OP_CASHIN_START = 6121, OP_CASHIN = 6122, OP_CASHIN_END = 6123,
    OP_CASHIN_ROLLBACK = 6124, OP_PRESENT = 6125, OP_RETRACT = 6126, OP_EMPTY = 6127
};
enum { ST_CASH_UNIT_CHANGED = 6153, ST_BILL_TAKEN = 6192, ST_BILL_RETRACTED = 6223, REASON_SUB_CASHIN = 3000 };
enum { KIND_LOADER = 1, KIND_RECYCLER = 2, KIND_CASHBOX = 3, CU_LOGICAL = 1 };
enum { TR_IDLE = 0, TR_CASHIN = 1 };
enum { MAX_NOTES = 15, MODULE_MAIN = 0xE0000, MODULE_SPINE = 0xE0100, MODULE_CASHBOX = 0xE0200,
       MODULE_RECYCLER = 0xE0300, MODULE_LOADER = 0xE0400, MODULE_BUNDLER = 0xE0600 };

/* ---- device state ---- */
typedef struct { const char *name; uint32_t full, high, low; int locked; } PcuState;
typedef struct { uint32_t value, kind, count; int pcu; } LcuState;

#define PCU_COUNT 8
#define LCU_COUNT 13
#define DENOM_COUNT 6
static PcuState pcus[PCU_COUNT] = {
    {"RE1", 30, 30, 0, 0}, {"RE2", 60, 60, 0, 0}, {"RE3", 30, 30, 0, 0}, {"RE4", 60, 60, 0, 0},
    {"RE5", 30, 0, 0, 1}, {"RE6", 60, 0, 0, 1}, {"LO1", 500, 500, 0, 0}, {"CB", 1000, 1000, 0, 0}};
static LcuState lcus[LCU_COUNT] = {
    {500, KIND_RECYCLER, 10, 0}, {1000, KIND_RECYCLER, 10, 1}, {2000, KIND_RECYCLER, 10, 2},
    {5000, KIND_RECYCLER, 4, 3}, {1000, KIND_RECYCLER, 0, 4}, {2000, KIND_RECYCLER, 0, 5},
    {1000, KIND_LOADER, 0, 6}, {500, KIND_CASHBOX, 0, 7}, {1000, KIND_CASHBOX, 0, 7},
    {2000, KIND_CASHBOX, 0, 7}, {5000, KIND_CASHBOX, 0, 7}, {10000, KIND_CASHBOX, 2, 7},
    {20000, KIND_CASHBOX, 1, 7}};
static const char CURRENCY[4] = "EUR";
static uint32_t denomValues[DENOM_COUNT] = {500, 1000, 2000, 5000, 10000, 20000};
static uint32_t denomEnabled[DENOM_COUNT] = {1, 1, 1, 1, 1, 1};
static const uint32_t modules[] = {MODULE_MAIN, MODULE_SPINE, MODULE_CASHBOX, MODULE_RECYCLER + 1,
    MODULE_RECYCLER + 2, MODULE_RECYCLER + 3, MODULE_RECYCLER + 4, MODULE_RECYCLER + 5,
    MODULE_RECYCLER + 6, MODULE_LOADER + 1, MODULE_BUNDLER};
#define MODULE_COUNT (int)(sizeof(modules) / sizeof(modules[0]))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened, opens, resets, nextId = 1;
static uint32_t transaction = TR_IDLE, lastOperation;
static int pendingCashIn;              /* id of the cash-in waiting for notes, 0 if none */
static int escrow[64], escrowSize;     /* logical unit index of each note in the escrow */
static Item bezel[LCU_COUNT];          /* notes dispensed and not yet presented, by unit */
static uint8_t capabilities[198];
static int64_t clockOffset;
static int notesBeforeJam = -1, bundlesTaken = -1; /* see standin_Limit; -1: no limit */

static OperationCompletedCb onCompleted;
static StatusOccuredCb onStatus;
static IntermediateOccuredCb onIntermediate;

/* ---- events: delivered in order by one thread, with no lock held ---- */
typedef struct Event { struct Event *next; int kind, id, op, a, b; void *data; } Event;
enum { EV_COMPLETED, EV_STATUS, EV_INTERMEDIATE };
static Event *head, *tail;
static pthread_mutex_t queueLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queueCond = PTHREAD_COND_INITIALIZER, idleCond = PTHREAD_COND_INITIALIZER;
static int dispatcherStarted, delivering;
static pthread_t dispatcher;

static void *dispatch(void *arg)
{
    (void)arg;
    for (;;) {
        pthread_mutex_lock(&queueLock);
        while (!head) pthread_cond_wait(&queueCond, &queueLock);
        Event *e = head;
        head = e->next;
        if (!head) tail = NULL;
        delivering = 1;
        pthread_mutex_unlock(&queueLock);
        if (e->kind == EV_COMPLETED && onCompleted) onCompleted(e->id, e->op, e->a, e->b, e->data);
        else if (e->kind == EV_STATUS && onStatus) onStatus(e->op, e->a, e->b, e->data);
        else if (e->kind == EV_INTERMEDIATE && onIntermediate) onIntermediate(e->id, e->op, e->a, e->data);
        free(e->data);
        free(e);
        pthread_mutex_lock(&queueLock);
        delivering = 0;
        pthread_cond_broadcast(&idleCond);
        pthread_mutex_unlock(&queueLock);
    }
    return NULL;
}

/* Queues an event; data (may be NULL) becomes the event's. */
static void post(int kind, int id, int op, int a, int b, void *data)
{
    Event *e = calloc(1, sizeof(Event));
    *e = (Event){NULL, kind, id, op, a, b, data};
    pthread_mutex_lock(&queueLock);
    if (tail) tail->next = e; else head = e;
    tail = e;
    pthread_cond_signal(&queueCond);
    pthread_mutex_unlock(&queueLock);
}

static void *copy(const void *data, size_t size)
{
    void *p = malloc(size);
    memcpy(p, data, size);
    return p;
}

static int startOperation(int op)
{
    lastOperation = op;
    return nextId++;
}

static void complete(int id, int op, int result, const CashOrder *order)
{
    post(EV_COMPLETED, id, op, result, 0, order ? copy(order, sizeof(CashOrder)) : NULL);
}

/* ---- cash units ---- */
static uint32_t pcuCount(int p)
{
    uint32_t count = 0;
    for (int i = 0; i < LCU_COUNT; i++) if (lcus[i].pcu == p) count += lcus[i].count;
    return count;
}

static int pcuByName(const char *name)
{
    for (int p = 0; p < PCU_COUNT; p++) if (strncmp(pcus[p].name, name, 5) == 0) return p;
    return -1;
}

static void setCashType(CashType *t, uint32_t value)
{
    memset(t, 0, sizeof(*t));
    memcpy(t->code, CURRENCY, 3);
    t->value = value;
}

static void fillCashUnit(CashUnit *cu)
{
    memset(cu, 0, sizeof(*cu));
    cu->lcus.maxSize = 83;
    cu->lcus.size = LCU_COUNT;
    cu->pcus.maxSize = 10;
    cu->pcus.size = PCU_COUNT;
    for (int p = 0; p < PCU_COUNT; p++) {
        Pcu *pcu = &cu->pcus.items[p];
        strncpy(pcu->name, pcus[p].name, 5);
        strncpy(pcu->unitId, pcus[p].name, 20);
        pcu->count = pcuCount(p);
        pcu->threshold = (Threshold){pcus[p].full, pcus[p].high, pcus[p].low, 0};
        pcu->lockStatus = pcus[p].locked;
    }
    for (int i = 0; i < LCU_COUNT; i++) {
        Lcu *lcu = &cu->lcus.items[i];
        setCashType(&lcu->type, lcus[i].value);
        lcu->number = i + 1;
        lcu->kind = lcus[i].kind;
        lcu->cuType = CU_LOGICAL;
        strncpy(lcu->unitId, pcus[lcus[i].pcu].name, 20);
        lcu->count = lcus[i].count;
        lcu->pcu = &cu->pcus.items[lcus[i].pcu];
    }
}

/* Reports the cash units after their counts changed. */
static void postCashUnitChanged(void)
{
    CashUnit *cu = malloc(sizeof(CashUnit));
    fillCashUnit(cu);
    post(EV_STATUS, 0, ST_CASH_UNIT_CHANGED, XFS_OK, 0, cu);
}

/* Index of a logical unit from its number, -1 if none. */
static int lcuByNumber(uint32_t number)
{
    return number >= 1 && number <= LCU_COUNT ? (int)number - 1 : -1;
}

/* The unit a note of this value goes to: a recycler with room, else the cashbox. */
static int noteDestination(uint32_t value)
{
    for (int pass = 0; pass < 2; pass++)
        for (int i = 0; i < LCU_COUNT; i++) {
            if (lcus[i].value != value) continue;
            if (pass == 0 && lcus[i].kind == KIND_RECYCLER && !pcus[lcus[i].pcu].locked) {
                uint32_t inEscrow = 0;
                for (int n = 0; n < escrowSize; n++) if (escrow[n] == i) inEscrow++;
                if (pcuCount(lcus[i].pcu) + inEscrow < pcus[lcus[i].pcu].high) return i;
            }
            if (pass == 1 && lcus[i].kind == KIND_CASHBOX) return i;
        }
    return -1;
}

/* Adds count notes of unit i to an order. */
static void addToOrder(CashOrder *order, int i, uint32_t count)
{
    Denomination *d = &order->denomination;
    memcpy(order->currency.code, CURRENCY, 3);
    d->amount += (int32_t)(lcus[i].value * count);
    for (uint32_t k = 0; k < d->size; k++)
        if (d->items[k].unit == (uint32_t)i + 1) { d->items[k].count += count; return; }
    if (d->size < 20) d->items[d->size++] = (Item){(uint32_t)i + 1, count};
}

static int dispensable(int i)
{
    return lcus[i].kind == KIND_RECYCLER && !pcus[lcus[i].pcu].locked;
}

/* Plans a dispense request into order; returns the XFS result. */
static int plan(const DispenseRequest *request, CashOrder *order)
{
    memset(order, 0, sizeof(*order));
    uint32_t notes = 0;
    if (request->denomination.size > 0) {
        for (uint32_t k = 0; k < request->denomination.size && k < 20; k++) {
            int i = lcuByNumber(request->denomination.items[k].unit);
            uint32_t count = request->denomination.items[k].count;
            if (i < 0 || !dispensable(i) || lcus[i].count < count) return XFS_NOT_DISPENSABLE;
            if (count) addToOrder(order, i, count);
            notes += count;
        }
    } else {
        if (strncmp(request->currency.code, CURRENCY, 3) != 0) return XFS_INVALID_CURRENCY;
        int32_t remaining = request->denomination.amount;
        int used[LCU_COUNT] = {0};
        while (remaining > 0) {
            int best = -1;
            for (int i = 0; i < LCU_COUNT; i++)
                if (!used[i] && dispensable(i) && lcus[i].count > 0 && (int32_t)lcus[i].value <= remaining &&
                    (best < 0 || lcus[i].value > lcus[best].value)) best = i;
            if (best < 0) return XFS_NOT_DISPENSABLE;
            used[best] = 1;
            uint32_t count = (uint32_t)remaining / lcus[best].value;
            if (count > lcus[best].count) count = lcus[best].count;
            addToOrder(order, best, count);
            remaining -= (int32_t)(count * lcus[best].value);
            notes += count;
        }
    }
    return notes > MAX_NOTES ? XFS_TOO_MANY_ITEMS : XFS_OK;
}

static void orderFromItems(CashOrder *order, const Item *items)
{
    memset(order, 0, sizeof(*order));
    memcpy(order->currency.code, CURRENCY, 3);
    for (int i = 0; i < LCU_COUNT; i++) if (items[i].count) addToOrder(order, i, items[i].count);
}

/* ---- entry points ---- */
#define API __attribute__((visibility("default")))
#define BEGIN pthread_mutex_lock(&lock); if (!opened) { pthread_mutex_unlock(&lock); return -API_NOT_OPENED; }
#define END(result) do { int r_ = (result); pthread_mutex_unlock(&lock); return r_; } while (0)

API int bnr_Open(OperationCompletedCb completed, StatusOccuredCb status, IntermediateOccuredCb intermediate)
{
    pthread_mutex_lock(&lock);
    onCompleted = completed;
    onStatus = status;
    onIntermediate = intermediate;
    opened = 1;
    opens++;
    if (!dispatcherStarted) {
        pthread_create(&dispatcher, NULL, dispatch, NULL);
        pthread_detach(dispatcher);
        dispatcherStarted = 1;
    }
    END(0);
}

API int bnr_OpenWithSerialNr(const char *serial, OperationCompletedCb completed, StatusOccuredCb status, IntermediateOccuredCb intermediate)
{
    (void)serial;
    return bnr_Open(completed, status, intermediate);
}

/* Events of operations that ended before the close are delivered first (unless the close comes
 * from a callback). */
API int bnr_Close(void)
{
    pthread_mutex_lock(&queueLock);
    while (dispatcherStarted && !pthread_equal(pthread_self(), dispatcher) && (head || delivering))
        pthread_cond_wait(&idleCond, &queueLock);
    pthread_mutex_unlock(&queueLock);
    BEGIN;
    opened = 0;
    END(0);
}

/* Ends a cash-in that is waiting for notes; the transaction stays open for CashInEnd. */
API int bnr_Cancel(void)
{
    BEGIN;
    if (pendingCashIn) {
        complete(pendingCashIn, OP_CASHIN, XFS_CANCELED, NULL);
        pendingCashIn = 0;
    }
    END(0);
}

API int bnr_CashInStart(void)
{
    BEGIN;
    int id = startOperation(OP_CASHIN_START);
    int result = transaction == TR_IDLE ? XFS_OK : XFS_SEQUENCE;
    if (result == XFS_OK) {
        transaction = TR_CASHIN;
        escrowSize = 0;
    }
    complete(id, OP_CASHIN_START, result, NULL);
    END(id);
}

/* Accepts the notes of BNR_NOTES into the escrow, one intermediate event each, then waits for more
 * until Cancel. The amount limit is not applied. */
API int bnr_CashIn(int32_t *amount, const char *currency)
{
    (void)amount; (void)currency;
    BEGIN;
    int id = startOperation(OP_CASHIN);
    transaction = TR_CASHIN;
    const char *notes = getenv("BNR_NOTES");
    for (const char *p = notes; p && *p;) {
        char *end;
        long value = strtol(p, &end, 10);
        if (end == p) break;
        int i = noteDestination((uint32_t)value);
        if (i >= 0 && escrowSize < 64) {
            escrow[escrowSize++] = i;
            CashOrder order = {0};
            addToOrder(&order, i, 1);
            post(EV_INTERMEDIATE, id, OP_CASHIN, REASON_SUB_CASHIN, 0, copy(&order, sizeof(order)));
        }
        p = *end ? end + 1 : end;
    }
    pendingCashIn = id;
    END(id);
}

static void escrowOrder(CashOrder *order)
{
    memset(order, 0, sizeof(*order));
    memcpy(order->currency.code, CURRENCY, 3);
    for (int n = 0; n < escrowSize; n++) addToOrder(order, escrow[n], 1);
}

/* Stores the escrow into its units and reports the total. */
API int bnr_CashInEnd(void)
{
    BEGIN;
    int id = startOperation(OP_CASHIN_END);
    if (transaction != TR_CASHIN) {
        complete(id, OP_CASHIN_END, XFS_SEQUENCE, NULL);
        END(id);
    }
    CashOrder order;
    escrowOrder(&order);
    for (int n = 0; n < escrowSize; n++) lcus[escrow[n]].count++;
    escrowSize = 0;
    pendingCashIn = 0;
    transaction = TR_IDLE;
    postCashUnitChanged();
    complete(id, OP_CASHIN_END, XFS_OK, &order);
    END(id);
}

/* Gives the escrow back. */
API int bnr_CashInRollback(void)
{
    BEGIN;
    int id = startOperation(OP_CASHIN_ROLLBACK);
    CashOrder order;
    escrowOrder(&order);
    escrowSize = 0;
    pendingCashIn = 0;
    transaction = TR_IDLE;
    complete(id, OP_CASHIN_ROLLBACK, XFS_OK, &order);
    END(id);
}

API int bnr_Denominate(const DispenseRequest *request)
{
    BEGIN;
    int id = startOperation(OP_DENOMINATE);
    CashOrder order;
    int result = plan(request, &order);
    complete(id, OP_DENOMINATE, result, result == XFS_OK ? &order : NULL);
    END(id);
}

/* Takes the planned notes out of their units and holds them for Present. */
API int bnr_Dispense(const DispenseRequest *request)
{
    BEGIN;
    int id = startOperation(OP_DISPENSE);
    CashOrder order;
    int result = plan(request, &order);
    if (result == XFS_OK && notesBeforeJam >= 0) {
        int notes = 0;
        for (uint32_t k = 0; k < order.denomination.size; k++) notes += (int)order.denomination.items[k].count;
        if (notes > notesBeforeJam) result = XFS_BILL_JAM; /* nothing leaves the recyclers */
        else notesBeforeJam -= notes;
    }
    if (result == XFS_OK) {
        for (uint32_t k = 0; k < order.denomination.size; k++) {
            int i = (int)order.denomination.items[k].unit - 1;
            lcus[i].count -= order.denomination.items[k].count;
            bezel[i].count += order.denomination.items[k].count;
        }
        postCashUnitChanged();
    }
    complete(id, OP_DISPENSE, result, result == XFS_OK ? &order : NULL);
    END(id);
}

static int bezelNotes(void)
{
    int notes = 0;
    for (int i = 0; i < LCU_COUNT; i++) notes += bezel[i].count;
    return notes;
}

/* Presents the dispensed notes; the customer takes them. */
API int bnr_Present(void)
{
    BEGIN;
    int id = startOperation(OP_PRESENT);
    if (!bezelNotes()) {
        complete(id, OP_PRESENT, XFS_SEQUENCE, NULL);
        END(id);
    }
    if (bundlesTaken == 0) { /* left at the outlet: the notes stay there for a retract */
        complete(id, OP_PRESENT, XFS_TIMEOUT, NULL);
        END(id);
    }
    if (bundlesTaken > 0) bundlesTaken--;
    CashOrder order;
    orderFromItems(&order, bezel);
    memset(bezel, 0, sizeof(bezel));
    post(EV_STATUS, 0, ST_BILL_TAKEN, XFS_OK, 0, copy(&order, sizeof(order)));
    complete(id, OP_PRESENT, XFS_OK, &order);
    END(id);
}

API void standin_Limit(int notes, int bundles)
{
    pthread_mutex_lock(&lock);
    notesBeforeJam = notes;
    bundlesTaken = bundles;
    pthread_mutex_unlock(&lock);
}

/* Moves notes left after a dispense to the cashbox. */
API int bnr_Retract(void)
{
    BEGIN;
    int id = startOperation(OP_RETRACT);
    CashOrder order;
    orderFromItems(&order, bezel);
    for (int i = 0; i < LCU_COUNT; i++)
        if (bezel[i].count) {
            for (int c = 0; c < LCU_COUNT; c++)
                if (lcus[c].kind == KIND_CASHBOX && lcus[c].value == lcus[i].value) lcus[c].count += bezel[i].count;
            bezel[i].count = 0;
        }
    if (order.denomination.size) {
        post(EV_STATUS, 0, ST_BILL_RETRACTED, XFS_OK, 0, copy(&order, sizeof(order)));
        postCashUnitChanged();
    }
    complete(id, OP_RETRACT, XFS_OK, &order);
    END(id);
}

static int simpleOperation(int op)
{
    BEGIN;
    int id = startOperation(op);
    if (op == OP_RESET) {
        resets++;
        escrowSize = 0;
        pendingCashIn = 0;
        transaction = TR_IDLE;
    }
    complete(id, op, XFS_OK, NULL);
    END(id);
}

API int bnr_CancelWaitingCashTaken(void) { return simpleOperation(OP_CANCEL_WAITING) > 0 ? 0 : -API_NOT_OPENED; }
API int bnr_Reject(void) { return simpleOperation(OP_REJECT); }
API int bnr_Reset(void) { return simpleOperation(OP_RESET); }
API int bnr_Park(void) { return simpleOperation(OP_PARK); }

/* Moves the notes of a physical unit to the cashbox, down to its low threshold when toFloat. */
API int bnr_Empty(const char *pcuName, int toFloat)
{
    BEGIN;
    int id = startOperation(OP_EMPTY);
    int p = pcuName ? pcuByName(pcuName) : -1;
    if (p < 0) {
        complete(id, OP_EMPTY, XFS_INVALID_DATA, NULL);
        END(id);
    }
    uint32_t keep = toFloat ? pcus[p].low : 0;
    for (int i = 0; i < LCU_COUNT; i++)
        if (lcus[i].pcu == p && lcus[i].kind != KIND_CASHBOX && lcus[i].count > keep) {
            for (int c = 0; c < LCU_COUNT; c++)
                if (lcus[c].kind == KIND_CASHBOX && lcus[c].value == lcus[i].value) lcus[c].count += lcus[i].count - keep;
            lcus[i].count = keep;
        }
    postCashUnitChanged();
    CashUnit *cu = malloc(sizeof(CashUnit));
    fillCashUnit(cu);
    post(EV_COMPLETED, id, OP_EMPTY, XFS_OK, 0, cu);
    END(id);
}

API int bnr_QueryCashUnit(CashUnit *cu)
{
    BEGIN;
    fillCashUnit(cu);
    END(0);
}

/* The physical unit a logical unit of the caller's lists points at, by name. */
static int linkedPcu(const Lcu *lcu, const PcuList *list)
{
    const Pcu *pcu = lcu->pcu;
    if (!pcu || pcu < list->items || pcu >= list->items + list->size) return -1;
    return pcuByName(pcu->name);
}

/* Takes cash types, locks and thresholds. */
API int bnr_ConfigureCashUnit(uint32_t transportCount, const LcuList *lcuList, const PcuList *pcuList)
{
    (void)transportCount;
    BEGIN;
    for (uint32_t k = 0; k < pcuList->size && k < 10; k++) {
        int p = pcuByName(pcuList->items[k].name);
        if (p < 0) continue;
        pcus[p].locked = pcuList->items[k].lockStatus != 0;
        pcus[p].full = pcuList->items[k].threshold.full;
        pcus[p].high = pcuList->items[k].threshold.high;
        pcus[p].low = pcuList->items[k].threshold.low;
    }
    for (uint32_t k = 0; k < lcuList->size && k < 83; k++) {
        int i = lcuByNumber(lcuList->items[k].number);
        if (i < 0) continue;
        lcus[i].value = lcuList->items[k].type.value;
        int p = linkedPcu(&lcuList->items[k], pcuList);
        if (p >= 0) lcus[i].pcu = p;
    }
    END(0);
}

/* Takes the counts of the logical units. */
API int bnr_UpdateCashUnit(uint32_t transportCount, const LcuList *lcuList, const PcuList *pcuList)
{
    (void)transportCount; (void)pcuList;
    BEGIN;
    for (uint32_t k = 0; k < lcuList->size && k < 83; k++) {
        int i = lcuByNumber(lcuList->items[k].number);
        if (i >= 0) lcus[i].count = lcuList->items[k].count;
    }
    END(0);
}

API int bnr_QueryDenominations(DenomList *list)
{
    BEGIN;
    list->size = DENOM_COUNT;
    for (int d = 0; d < DENOM_COUNT; d++) {
        memset(&list->items[d], 0, sizeof(DenomInfo));
        setCashType(&list->items[d].type, denomValues[d]);
        list->items[d].enabled = denomEnabled[d];
    }
    END(0);
}

API int bnr_UpdateDenominations(const DenomList *list)
{
    BEGIN;
    for (uint32_t k = 0; k < list->size && k < 61; k++)
        for (int d = 0; d < DENOM_COUNT; d++)
            if (list->items[k].type.value == denomValues[d]) denomEnabled[d] = list->items[k].enabled;
    END(0);
}

API int bnr_GetCapabilities(void *caps) { BEGIN; memcpy(caps, capabilities, sizeof(capabilities)); END(0); }
API int bnr_SetCapabilities(const void *caps) { BEGIN; memcpy(capabilities, caps, sizeof(capabilities)); END(0); }
API int bnr_GetDateTime(int64_t *t) { BEGIN; *t = (int64_t)time(NULL) + clockOffset; END(0); }
API int bnr_SetDateTime(int64_t t) { BEGIN; clockOffset = t - (int64_t)time(NULL); END(0); }

API int bnr_GetStatus(CdrStatus *status)
{
    BEGIN;
    int atBezel = bezelNotes() > 0;
    status->device = 6180;                   /* on line */
    status->dispenser = 6181;                /* ok */
    status->stacker = atBezel ? 6186 : 6185; /* not empty / empty */
    status->safeDoor = status->shutter = status->transport = 0;
    status->positionSize = 2;
    status->positions[0] = (PositionStatus){1, (uint32_t)atBezel, 0};
    status->positions[1] = (PositionStatus){2, 0, 0};
    END(0);
}

API int bnr_GetTransactionStatus(TransactionStatus *status)
{
    BEGIN;
    status->transaction = transaction;
    status->operation = lastOperation;
    status->cashAtBezel = bezelNotes() > 0;
    END(0);
}

static void put32(uint8_t *p, size_t offset, uint32_t value) { memcpy(p + offset, &value, 4); }

/* 20 bytes of system status, maxSize, size, then 32 bytes per module: id, operational status,
 * error code, bill storage, bill transport and cash type statuses. */
API int bnr_GetSystemStatus(uint8_t *overview)
{
    BEGIN;
    put32(overview, 24, MODULE_COUNT);
    for (int m = 0; m < MODULE_COUNT; m++) {
        uint8_t *record = overview + 28 + 32 * m;
        memset(record, 0, 32);
        put32(record, 0, modules[m]);
        put32(record, 20, 1); /* cash type ok */
    }
    END(0);
}

API int bnr_GetModules(uint32_t *list)
{
    BEGIN;
    list[0] = MODULE_COUNT;
    for (int m = 0; m < MODULE_COUNT; m++) list[1 + m] = modules[m];
    END(0);
}

static int moduleIndex(uint32_t id)
{
    for (int m = 0; m < MODULE_COUNT; m++) if (modules[m] == id) return m;
    return -1;
}

/* Module status: id and operational status, then at offset 8 the variant of the module's class,
 * whose element items each hold id, operational status, functional status and error code. */
API int bnr_ModuleGetStatus(uint32_t id, uint8_t *status)
{
    BEGIN;
    if (moduleIndex(id) < 0) END(-XFS_INVALID_DATA);
    put32(status, 0, id);
    uint8_t *v = status + 8;
    uint32_t cls = id & 0xFFF00, n = id & 0xFF;
    size_t itemsAt; uint32_t element, functional = 1;
    switch (cls) {
    case MODULE_MAIN: itemsAt = 16; element = 0x80000; break;                 /* positioner */
    case MODULE_SPINE: itemsAt = 16; element = 0x40000 + 1; break;            /* spine diverter */
    case MODULE_CASHBOX: itemsAt = 16; element = 0x560000; break;             /* stack height */
    case MODULE_BUNDLER: itemsAt = 16; element = 0x20000; break;              /* diverter system */
    case MODULE_RECYCLER: itemsAt = 28; element = 0x70000 + n; break;         /* recycler motor */
    default: itemsAt = 28; element = 0x70000 + 0x31 + n; break;               /* loader motor */
    }
    put32(v, itemsAt - 4, 1);
    put32(v, itemsAt, element);
    put32(v, itemsAt + 8, functional);
    END(0);
}

static void setComponent(Component *c, uint32_t id, uint32_t major, uint32_t minor, uint32_t service)
{
    c->id = id;
    c->version.major = major;
    c->version.minor = minor;
    c->version.service = service;
}

API int bnr_ModuleGetIdentification(uint32_t id, Identification *ident)
{
    BEGIN;
    if (moduleIndex(id) < 0) END(-XFS_INVALID_DATA);
    static const char *kinds[] = {"Main module", "Spine", "Cashbox", "Recycler", "Loader", "", "Bundler"};
    ident->id = id;
    snprintf(ident->name, sizeof(ident->name), "IX%06X", id); /* serial number */
    strncpy(ident->description, kinds[((id & 0xFFF00) - MODULE_MAIN) >> 8], 255);
    if (id == MODULE_MAIN) {
        ident->size = 4;
        setComponent(&ident->components[0], 1, 1, 0, 3);
        setComponent(&ident->components[1], 2, 2, 4, 1);
        setComponent(&ident->components[2], 3, 1, 7, 0);
        setComponent(&ident->components[3], 4, 3, 2, 0);
    } else {
        ident->size = 1;
        setComponent(&ident->components[0], 2, 1, 1, 0);
    }
    END(0);
}

/* The logical unit of a recycler or loader module. */
static int moduleLcu(uint32_t id)
{
    char name[6] = {0};
    if ((id & 0xFFF00) == MODULE_RECYCLER) name[0] = 'R', name[1] = 'E';
    else if ((id & 0xFFF00) == MODULE_LOADER) name[0] = 'L', name[1] = 'O';
    else return -1;
    name[2] = (char)('0' + (id & 0xFF));
    int p = pcuByName(name);
    for (int i = 0; i < LCU_COUNT && p >= 0; i++) if (lcus[i].pcu == p) return i;
    return -1;
}

API int bnr_ModuleGetCashType(uint32_t id, CashType *type)
{
    BEGIN;
    int i = moduleLcu(id);
    if (i < 0) END(-XFS_NOT_SUPP);
    setCashType(type, lcus[i].value);
    END(0);
}

API int bnr_ModuleSetCashType(uint32_t id, const CashType *type)
{
    BEGIN;
    int i = moduleLcu(id);
    if (i < 0) END(-XFS_NOT_SUPP);
    lcus[i].value = type->value;
    END(0);
}

API int bnr_ModuleGetBillCassetteExchangeHistory(uint32_t id, void *history)
{
    BEGIN;
    if (moduleIndex(id) < 0) END(-XFS_INVALID_DATA);
    memset(history, 0, 12);
    END(0);
}

API int bnr_ModuleGetFailureHistory(uint32_t id, void *history)
{
    BEGIN;
    if (moduleIndex(id) < 0) END(-XFS_INVALID_DATA);
    memset(history, 0, (id & 0xFFF00) == MODULE_CASHBOX ? 10 : 16);
    END(0);
}

/* Power-ups are the opens, internal resets the resets. */
API int bnr_ModuleGetRestartHistory(uint32_t id, uint16_t *history)
{
    BEGIN;
    if (moduleIndex(id) < 0) END(-XFS_INVALID_DATA);
    history[0] = (uint16_t)opens;
    history[1] = (uint16_t)resets;
    END(0);
}
