/*
 * Stand-in for the instrument's native library and the instrument itself (the real ones cannot
 * be had here). A plain simulation, built as libECLib.so beside the program: one instrument
 * answers at this machine's loopback address, no socket is opened, and its channels compute their
 * data from the techniques and parameters the program loads. The simulated cell has a rest
 * potential and a resistance. ECLIB_DEVICE_CODE in the environment sets the model that BL_Connect
 * reports (0, the default, is not a VMP4 model; 1 is a VMP4 one).
 */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { ERR_NOERROR = 0, ERR_NOTCONNECTED = -1, ERR_INVALIDPARAMETERS = -2, ERR_CHANNELNOTPLUGGED = -3,
       ERR_CONNECTIONFAILED = -4, ERR_FIRMWARENOTLOADED = -5, ERR_ECCFILENOTEXISTS = -6, ERR_CHANNELRUNNING = -7 };
enum { STATE_STOP = 0, STATE_RUN = 1 };
enum { TECH_NONE = 0, TECH_OCV = 1, TECH_CA = 2, TECH_CP = 3, TECH_PEIS = 4 };
enum { PARAM_INT = 0, PARAM_BOOL = 1, PARAM_SINGLE = 2 };

#define NB_PLUGGED 3
#define MAX_STEPS 16
#define MAX_MESSAGES 16
#define BUFFER_INTS 1000
#define TIME_BASE 0.0001
#define REST_POTENTIAL 0.25f
#define RESISTANCE 1000.0f

typedef struct { int DeviceCode, FirmwareVersion, NumberOfChannels, SerialNumber; } DeviceInfo;
typedef struct { int Channel, BoardVersion, FirmwareVersion, State, TechniqueID; } ChannelInfo;
typedef struct { int State; float ElapsedTime, Ewe, Ece, I, TimeBase; } CurrentValues;
typedef struct { int NbRows, NbCols, TechniqueID; double StartTime; } DataInfos;
typedef struct { char ParamStr[64]; int ParamType, ParamVal, ParamIndex; } EccParam;
typedef struct { int len; EccParam *pparams; } EccParams;

typedef struct {
    int firmware, technique, state;
    float record_dt, rest_time, value[MAX_STEPS], duration[MAX_STEPS];
    int steps, cycles, next_row;
    double start;
    char messages[MAX_MESSAGES][128];
    int msg_head, msg_count;
} Channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int current_id = -1, next_id = 1, device_code;
static Channel channels[NB_PLUGGED];
static const char *names[] = { "", "OCV", "ChronoAmperometry", "ChronoPotentiometry", "PEIS" };

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void post(Channel *c, int channel, const char *what)
{
    if (c->msg_count == MAX_MESSAGES)
        return;
    snprintf(c->messages[(c->msg_head + c->msg_count++) % MAX_MESSAGES], 128, "%s %s on channel %d",
             names[c->technique], what, channel);
}

/* Checks the connection and channel and takes the lock; *c is the channel on success. */
static int enter(int id, int channel, Channel **c)
{
    pthread_mutex_lock(&lock);
    int ret = id < 0 || id != current_id ? ERR_NOTCONNECTED : channel < 0 || channel >= NB_PLUGGED ? ERR_CHANNELNOTPLUGGED : ERR_NOERROR;
    if (ret != ERR_NOERROR)
        pthread_mutex_unlock(&lock);
    else if (c)
        *c = &channels[channel];
    return ret;
}

static int leave(int ret)
{
    pthread_mutex_unlock(&lock);
    return ret;
}

/* Length of one cycle of the loaded technique, in seconds. */
static double cycle_time(const Channel *c)
{
    double t = 0;
    for (int s = 0; s <= c->steps; s++)
        t += c->duration[s];
    return c->technique == TECH_OCV ? c->rest_time : t;
}

static int total_rows(const Channel *c)
{
    return (int)lround(cycle_time(c) * (c->cycles + 1) / c->record_dt);
}

static int columns(const Channel *c)
{
    return c->technique != TECH_OCV ? 5 : device_code == 1 ? 3 : 4;
}

static void put_float(int *cell, float f)
{
    memcpy(cell, &f, sizeof f);
}

/* The channel's values at time t of its technique: Ewe, I and the cycle number. */
static void values_at(const Channel *c, double t, float *ewe, float *i, int *cycle)
{
    double len = cycle_time(c), in_cycle;
    *ewe = REST_POTENTIAL;
    *i = 0;
    *cycle = 0;
    if (c->technique == TECH_OCV || t < 0)
        return;
    *cycle = (int)(t / len);
    if (*cycle > c->cycles)
        *cycle = c->cycles;
    in_cycle = t - *cycle * len;
    int s = 0;
    while (s < c->steps && in_cycle >= c->duration[s] - 1e-9)
        in_cycle -= c->duration[s++];
    if (c->technique == TECH_CP) {
        *i = c->value[s];
        *ewe = REST_POTENTIAL + *i * RESISTANCE;
    } else {
        *ewe = c->value[s];
        *i = (*ewe - REST_POTENTIAL) / RESISTANCE;
    }
}

/* Ends a run whose time has passed once its last rows were handed over. */
static void update(Channel *c, int channel)
{
    if (c->state == STATE_RUN && now() - c->start >= cycle_time(c) * (c->cycles + 1) && c->next_row >= total_rows(c)) {
        c->state = STATE_STOP;
        post(c, channel, "ended");
    }
}

static void fill_values(Channel *c, CurrentValues *v)
{
    double elapsed = c->state == STATE_RUN ? now() - c->start : 0;
    int cycle;
    values_at(c, c->state == STATE_RUN ? elapsed : -1, &v->Ewe, &v->I, &cycle);
    v->State = c->state;
    v->ElapsedTime = (float)elapsed;
    v->Ece = 0;
    v->TimeBase = (float)TIME_BASE;
}

int BL_Connect(const char *address, unsigned char timeout, int *id, DeviceInfo *infos)
{
    (void)timeout;
    if (!address || !*address || !id || !infos)
        return ERR_INVALIDPARAMETERS;
    if (strcmp(address, "127.0.0.1") != 0 && strcmp(address, "localhost") != 0)
        return ERR_CONNECTIONFAILED;
    const char *code = getenv("ECLIB_DEVICE_CODE");
    pthread_mutex_lock(&lock);
    device_code = code ? atoi(code) : 0;
    current_id = *id = next_id++;
    infos->DeviceCode = device_code;
    infos->FirmwareVersion = 100;
    infos->NumberOfChannels = NB_PLUGGED;
    infos->SerialNumber = 1000 + device_code;
    return leave(ERR_NOERROR);
}

int BL_Disconnect(int id)
{
    int ret = enter(id, 0, NULL);
    if (ret != ERR_NOERROR)
        return ret;
    current_id = -1;
    return leave(ret);
}

int BL_GetChannelsPlugged(int id, unsigned char *map, unsigned char size)
{
    int ret = enter(id, 0, NULL);
    if (ret != ERR_NOERROR)
        return ret;
    for (int c = 0; c < size; c++)
        map[c] = c < NB_PLUGGED;
    return leave(ret);
}

int BL_LoadFirmware(int id, const unsigned char *map, int *results, unsigned char length, int show_gauge,
                    int force_reload, const char *bin_file, const char *xlx_file)
{
    (void)show_gauge; (void)bin_file; (void)xlx_file;
    int ret = enter(id, 0, NULL);
    if (ret != ERR_NOERROR)
        return ret;
    for (int c = 0; c < length; c++) {
        results[c] = ERR_NOERROR;
        if (!map[c] || c >= NB_PLUGGED || (channels[c].firmware && !force_reload))
            continue;
        if (channels[c].state == STATE_RUN) {
            results[c] = ret = ERR_CHANNELRUNNING;
            continue;
        }
        channels[c].firmware = 1;
        printf("Firmware loaded on channel %d\n", c);
    }
    fflush(stdout);
    return leave(ret);
}

int BL_GetChannelInfos(int id, unsigned char channel, ChannelInfo *infos)
{
    Channel *c;
    int ret = enter(id, channel, &c);
    if (ret != ERR_NOERROR)
        return ret;
    update(c, channel);
    infos->Channel = channel;
    infos->BoardVersion = 3;
    infos->FirmwareVersion = c->firmware ? 100 : 0;
    infos->State = c->state;
    infos->TechniqueID = c->technique;
    return leave(ret);
}

int BL_GetCurrentValues(int id, unsigned char channel, CurrentValues *values)
{
    Channel *c;
    int ret = enter(id, channel, &c);
    if (ret != ERR_NOERROR)
        return ret;
    update(c, channel);
    fill_values(c, values);
    return leave(ret);
}

/* Hands over the rows recorded since the last call, as many as fit in the program's buffer. */
int BL_GetData(int id, unsigned char channel, int *buffer, DataInfos *infos, CurrentValues *values)
{
    Channel *c;
    int ret = enter(id, channel, &c);
    if (ret != ERR_NOERROR)
        return ret;
    infos->NbRows = 0;
    infos->NbCols = columns(c);
    infos->TechniqueID = c->technique;
    infos->StartTime = 0;
    if (c->state == STATE_RUN) {
        int last = total_rows(c), rows = 0, cols = infos->NbCols;
        double elapsed = now() - c->start;
        while (c->next_row < last && c->next_row * c->record_dt <= elapsed && (rows + 1) * cols <= BUFFER_INTS) {
            double t = c->next_row++ * c->record_dt;
            long long ticks = llround(t / TIME_BASE);
            int *row = buffer + rows++ * cols, cycle;
            float ewe, i;
            values_at(c, t, &ewe, &i, &cycle);
            row[0] = (int)(ticks >> 32);
            row[1] = (int)(ticks & 0xffffffff);
            put_float(&row[2], ewe);
            if (c->technique == TECH_OCV) {
                if (cols == 4)
                    put_float(&row[3], 0);
            } else {
                put_float(&row[3], i);
                row[4] = cycle;
            }
        }
        infos->NbRows = rows;
    }
    update(c, channel);
    fill_values(c, values);
    return leave(ret);
}

int BL_GetMessage(int id, unsigned char channel, char *message, int *size)
{
    Channel *c;
    int ret = enter(id, channel, &c);
    if (ret != ERR_NOERROR)
        return ret;
    if (!message || !size || *size <= 0)
        return leave(ERR_INVALIDPARAMETERS);
    update(c, channel);
    message[0] = 0;
    if (c->msg_count > 0) {
        snprintf(message, *size, "%s", c->messages[c->msg_head]);
        c->msg_head = (c->msg_head + 1) % MAX_MESSAGES;
        c->msg_count--;
    }
    *size = (int)strlen(message);
    return leave(ret);
}

int BL_ConvertNumericIntoSingle(int numeric, float *value)
{
    if (!value)
        return ERR_INVALIDPARAMETERS;
    memcpy(value, &numeric, sizeof numeric);
    return ERR_NOERROR;
}

static int define(const char *label, int type, int value, int index, EccParam *param)
{
    if (!label || !param)
        return ERR_INVALIDPARAMETERS;
    snprintf(param->ParamStr, sizeof param->ParamStr, "%s", label);
    param->ParamType = type;
    param->ParamVal = value;
    param->ParamIndex = index;
    return ERR_NOERROR;
}

int BL_DefineSglParameter(const char *label, float value, int index, EccParam *param)
{
    int v;
    memcpy(&v, &value, sizeof v);
    return define(label, PARAM_SINGLE, v, index, param);
}

int BL_DefineBoolParameter(const char *label, int value, int index, EccParam *param)
{
    return define(label, PARAM_BOOL, value != 0, index, param);
}

int BL_DefineIntParameter(const char *label, int value, int index, EccParam *param)
{
    return define(label, PARAM_INT, value, index, param);
}

/* The technique comes from the file name (ocv…, ca…, cp…, peis… .ecc); its parameters are kept. */
int BL_LoadTechnique(int id, unsigned char channel, const char *file, EccParams params, int first, int last, int display)
{
    (void)first; (void)last;
    static const char *prefixes[] = { "", "ocv", "ca", "cp", "peis" };
    Channel *c;
    int ret = enter(id, channel, &c), technique = TECH_NONE;
    if (ret != ERR_NOERROR)
        return ret;
    if (!c->firmware)
        return leave(ERR_FIRMWARENOTLOADED);
    if (c->state == STATE_RUN)
        return leave(ERR_CHANNELRUNNING);
    const char *name = file ? strrchr(file, '/') : NULL;
    name = name ? name + 1 : file;
    for (int t = TECH_OCV; name && t <= TECH_PEIS; t++)
        if (strncmp(name, prefixes[t], strlen(prefixes[t])) == 0 && strstr(name, ".ecc"))
            technique = t;
    if (technique == TECH_NONE)
        return leave(ERR_ECCFILENOTEXISTS);
    if (params.len < 0 || (params.len > 0 && !params.pparams))
        return leave(ERR_INVALIDPARAMETERS);

    Channel loaded = *c;
    loaded.technique = technique;
    loaded.steps = loaded.cycles = 0;
    loaded.record_dt = loaded.rest_time = 0;
    memset(loaded.value, 0, sizeof loaded.value);
    memset(loaded.duration, 0, sizeof loaded.duration);
    for (int p = 0; p < params.len; p++) {
        const EccParam *e = &params.pparams[p];
        int k = e->ParamIndex >= 0 && e->ParamIndex < MAX_STEPS ? e->ParamIndex : 0;
        float f;
        memcpy(&f, &e->ParamVal, sizeof f);
        if (display) {
            if (e->ParamType == PARAM_SINGLE)
                printf("%s[%d] = %g\n", e->ParamStr, e->ParamIndex, f);
            else
                printf("%s[%d] = %d\n", e->ParamStr, e->ParamIndex, e->ParamVal);
        }
        if (!strcmp(e->ParamStr, "Record_every_dT"))
            loaded.record_dt = f;
        else if (!strcmp(e->ParamStr, "Rest_time_T"))
            loaded.rest_time = f;
        else if (!strcmp(e->ParamStr, "Step_number"))
            loaded.steps = e->ParamVal;
        else if (!strcmp(e->ParamStr, "N_Cycles"))
            loaded.cycles = e->ParamVal;
        else if (!strcmp(e->ParamStr, "Duration_step"))
            loaded.duration[k] = f;
        else if (!strcmp(e->ParamStr, technique == TECH_CP ? "Current_step" : technique == TECH_PEIS ? "Initial_Voltage_step" : "Voltage_step"))
            loaded.value[k] = f;
    }
    fflush(stdout);
    if (loaded.steps < 0 || loaded.steps >= MAX_STEPS || loaded.cycles < 0 || loaded.record_dt <= 0 || cycle_time(&loaded) <= 0)
        return leave(ERR_INVALIDPARAMETERS);
    *c = loaded;
    return leave(ret);
}

int BL_StartChannel(int id, unsigned char channel)
{
    Channel *c;
    int ret = enter(id, channel, &c);
    if (ret != ERR_NOERROR)
        return ret;
    if (c->technique == TECH_NONE)
        return leave(ERR_INVALIDPARAMETERS);
    if (c->state == STATE_RUN)
        return leave(ERR_CHANNELRUNNING);
    c->state = STATE_RUN;
    c->next_row = 0;
    c->start = now();
    post(c, channel, "started");
    return leave(ret);
}

int BL_StopChannel(int id, unsigned char channel)
{
    Channel *c;
    int ret = enter(id, channel, &c);
    if (ret != ERR_NOERROR)
        return ret;
    if (c->state == STATE_RUN) {
        c->state = STATE_STOP;
        post(c, channel, "stopped");
    }
    return leave(ret);
}
