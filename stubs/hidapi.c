/* Stand-in for hidapi and the USB devices behind it. No device is rebuilt here: this is a plain
   stand-in that answers the library's command protocol for a spectrometer and its motor
   accessory from its own state, so that the library runs on a machine without them. Strings are
   UTF-16, as hidapi's wchar_t strings are on Windows. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "dlpspec.h"

#define VENDOR_ID 1105
#define SPECTROMETER_ID 16896
#define MOTOR_ID 16912
#define REFUSED 0x20
#define ERROR_REFUSED_COMMAND 0x00010000u
#define ERROR_SCAN_LAMP_OFF 0x00020000u

typedef unsigned short wchar16;

struct hid_device_info {
    char *path;
    unsigned short vendor_id, product_id;
    wchar16 *serial_number;
    unsigned short release_number;
    wchar16 *manufacturer_string, *product_string;
    unsigned short usage_page, usage;
    int interface_number;
    struct hid_device_info *next;
};

typedef struct hid_device_ {
    int has_reply;
    unsigned char reply[64];
} hid_device;

enum NNO_CMD {
    NNO_CMD_VERSION = 0x0101,
    NNO_CMD_SERIAL_NUMBER = 0x0102,
    NNO_CMD_MODEL_NAME = 0x0103,
    NNO_CMD_BLE_DISP_NAME = 0x0104,
    NNO_CMD_DEVICE_STATUS = 0x0201,
    NNO_CMD_RESET_ERROR_STATUS = 0x0202,
    NNO_CMD_CLEAR_SPECIFIC_ERROR = 0x0203,
    NNO_CMD_RESET_LAMP_AUTO_OFF_TIMING = 0x0204,
    NNO_CMD_RESET_TIVA = 0x0205,
    NNO_CMD_GOTO_TIVA_BOOTLOADER = 0x0206,
    NNO_CMD_DLPC_ENABLE = 0x0301,
    NNO_CMD_SCAN_CONTROLS_DLPC_ONOFF = 0x0302,
    NNO_CMD_NUM_REPEATS = 0x0303,
    NNO_CMD_FIXED_PGA = 0x0304,
    NNO_CMD_PGA = 0x0305,
    NNO_CMD_ESTIMATED_SCAN_TIME = 0x0306,
    NNO_CMD_NUM_SCAN_CFG = 0x0307,
    NNO_CMD_PERFORM_SCAN = 0x0308,
    NNO_CMD_SCAN_COMPLETE = 0x0309,
    NNO_CMD_SAVE_REFCAL_PERFORMED = 0x030A,
    NNO_CMD_FILE_GET_READSIZE = 0x0401,
    NNO_CMD_FILE_GET_DATA = 0x0402,
    NNO_CMD_FILE_SET_WRITESIZE = 0x0403,
    NNO_CMD_FILE_WRITE_DATA = 0x0404,
    NNO_CMD_CALIB_STRUCT = 0x0501,
    NNO_CMD_CALIB_GENERIC = 0x0502,
    NNO_CMD_CALIB_BACKUP = 0x0503,
    NNO_CMD_CALIB_RESTORE = 0x0504,
    NNO_CMD_EEPROM_WIPE = 0x0505,
    NNO_CMD_EEPROM_MASS_ERASE = 0x0506,
    NNO_CMD_FACTORY_EEPROM_CHECKSUM = 0x0507,
    NNO_CMD_RESTORE_FACTORY_EEPROM = 0x0508,
    NNO_CMD_LAMP_USAGE = 0x0601,
    NNO_CMD_LAMP_PARAM = 0x0602,
    NNO_CMD_BLUETOOTH = 0x0701,
    NNO_CMD_BLE_EXIST = 0x0702,
    NNO_CMD_BUTTON_LOCK = 0x0801,
    NNO_CMD_ACTIVATION_KEY = 0x0802,
    NNO_CMD_ACTIVATION_RESULT = 0x0803,
    NNO_CMD_FAN_DELAY_OFF = 0x0804,
    NNO_CMD_BATT_CHARGER = 0x0805,
    NNO_CMD_LAMP_ON_BATTERY = 0x0806
};

enum { FILE_SCAN_DATA, FILE_REFCAL_DATA, FILE_LAMP_RAMPUP_ADC, FILE_LAMP_AVG_ADC, FILE_LAMP_ADC_TIMESTAMP };
enum { FILE_ACTION_NONE, FILE_ACTION_REFCAL_DATA };

/* What the spectrometer keeps in its EEPROM. */
typedef struct {
    calibCoeffs calib;
    char model[16], serial[8], ble_name[28];
    unsigned long long lamp_usage;
    unsigned int lamp_param[4];
} eeprom_t;

static const eeprom_t start_eeprom = {
    { { 1.5, 0.002, 0 }, { 1750, -1.17, 0.0001 } }, "Stand-in S1", "10000001", "Stand-in BLE", 0, { 1100, 1200, 1300, 1400 }
};
static const calibCoeffs generic_calib = { { 0, 0, 0 }, { 1760, -1, 0 } };

static hid_device spectrometer, motor;
static eeprom_t eeprom, factory_eeprom;
static calibCoeffs default_calib;
static int bootloader, repeats, fixed_pga, pga, scan_controls, dlpc_enabled, dlpc_mask, bluetooth, lamp_on_battery;
static int button_lock, charger, scanned, motor_speed;
static unsigned int errors, fan_delay;
static slewScanConfig scan_config;
static uScanData scan, reference;
static unsigned short lamp_rampup[32], lamp_avg[1000];
static unsigned int lamp_timestamps[1000], lamp_repeats;
static const unsigned char *read_file;
static unsigned int read_size, read_pos;
static unsigned char *write_buf;
static unsigned int write_size, write_pos, write_action;

static double lamp_signal(double nm)
{
    return 30000 * exp(-pow((nm - 1300) / 450, 2));
}

static double sample_reflectance(double nm)
{
    return 1 - 0.5 * exp(-pow((nm - 1450) / 30, 2));
}

/* Scans the configured patterns into *data (a black sample first and after every 24 patterns)
   and returns the highest signal before gain. */
static double take_scan(uScanData *data, int lit, int white, int gain)
{
    time_t now = time(NULL);
    struct tm *t = localtime(&now);
    double peak = 0;
    int s, i, n = 0, p = 0;
    memset(data, 0, sizeof *data);
    data->head.date_time = (DeviceDateTime){ t->tm_year - 100, t->tm_mon + 1, t->tm_mday, t->tm_wday, t->tm_hour, t->tm_min, t->tm_sec };
    data->head.system_temp_hundredths = 2500;
    data->head.detector_temp_hundredths = 2450;
    data->head.humidity_hundredths = 4000;
    data->head.lamp_pd = 1000;
    data->head.calibration_coeffs = eeprom.calib;
    memcpy(data->head.serial_number, eeprom.serial, 8);
    data->head.black_pattern_period = 24;
    data->head.pga = gain;
    data->slewCfg = scan_config;
    for (s = 0; s < scan_config.num_sections; s++) {
        for (i = 0; i < scan_config.section[s].num_patterns && n < ADC_DATA_LEN - 1; i++, p++) {
            double nm = section_nm(&scan_config.section[s], i);
            double signal = lit ? lamp_signal(nm) * (white ? 1 : sample_reflectance(nm)) : 0;
            if (p % 24 == 0)
                data->adc_data[n++] = 2000;
            data->adc_data[n++] = (int)(2000 + signal * gain);
            if (signal > peak)
                peak = signal;
        }
    }
    data->head.adc_data_length = n;
    return peak;
}

static unsigned int repeat_time_us(void)
{
    unsigned int s, us = 0;
    for (s = 0; s < scan_config.num_sections; s++)
        us += scan_config.section[s].num_patterns * exp_time_us[scan_config.section[s].exposure_time % 7];
    return us;
}

static void perform_scan(void)
{
    int lit = scan_controls || (dlpc_enabled && (dlpc_mask & 1));
    unsigned int k, us = repeat_time_us();
    int gain = fixed_pga;
    if (gain == 0) {
        double peak = take_scan(&scan, lit, 0, 1);
        for (gain = 64; gain > 1 && peak * gain > 1000000; gain /= 2)
            ;
        pga = gain;
    }
    take_scan(&scan, lit, 0, gain);
    if (!lit)
        errors |= ERROR_SCAN_LAMP_OFF;
    for (k = 0; k < 32; k++)
        lamp_rampup[k] = lit ? (unsigned short)(scan.head.lamp_pd * (1 - exp(-(k + 1.0) / 8))) : 0;
    lamp_repeats = repeats;
    for (k = 0; k < lamp_repeats; k++) {
        lamp_avg[k] = lit ? scan.head.lamp_pd : 0;
        lamp_timestamps[k] = lit ? (k + 1) * us / 1000 : 0;
    }
    scanned = 1;
}

static int valid_gain(int gain)
{
    return gain >= 1 && gain <= 64 && (gain & (gain - 1)) == 0;
}

static void reset_settings(void)
{
    repeats = 6;
    fixed_pga = 0;
    pga = 1;
    scan_controls = 1;
    dlpc_enabled = 0;
    dlpc_mask = 0;
    bluetooth = 0;
    lamp_on_battery = 0;
    errors = 0;
}

static int put(unsigned char *out, const void *value, int size)
{
    memcpy(out, value, size);
    return size;
}

static int select_file(int type, unsigned char *out)
{
    static const unsigned int lamp_sizes[] = { sizeof lamp_rampup, 2, 4 };
    static const void *lamp_files[] = { lamp_rampup, lamp_avg, lamp_timestamps };
    if (type == FILE_REFCAL_DATA) {
        read_file = (const unsigned char *)&reference;
        read_size = sizeof reference;
    } else if (!scanned || type < 0 || type > FILE_LAMP_ADC_TIMESTAMP) {
        return -1;
    } else if (type == FILE_SCAN_DATA) {
        read_file = (const unsigned char *)&scan;
        read_size = sizeof scan;
    } else {
        read_file = lamp_files[type - FILE_LAMP_RAMPUP_ADC];
        read_size = lamp_sizes[type - FILE_LAMP_RAMPUP_ADC] * (type == FILE_LAMP_RAMPUP_ADC ? 1 : lamp_repeats);
    }
    read_pos = 0;
    return put(out, &read_size, 4);
}

static int write_file(const unsigned char *data, unsigned int len)
{
    if (write_pos + len > write_size)
        return -1;
    memcpy(write_buf + write_pos, data, len);
    write_pos += len;
    if (write_pos == write_size && write_action == FILE_ACTION_REFCAL_DATA)
        memcpy(&reference, write_buf, write_size < sizeof reference ? write_size : sizeof reference);
    return 0;
}

static void wipe_eeprom(int bits)
{
    if (bits & 0x01)
        memset(&factory_eeprom, 0, sizeof factory_eeprom);
    if (bits & 0x02)
        memset(&eeprom.calib, 0, sizeof eeprom.calib);
    if (bits & 0x04)
        memset(eeprom.model, 0, sizeof eeprom.model);
    if (bits & 0x08)
        memset(eeprom.serial, 0, sizeof eeprom.serial);
    if (bits & 0x30)
        eeprom.lamp_usage = 0;
    if (bits & 0x40)
        memset(eeprom.ble_name, 0, sizeof eeprom.ble_name);
}

/* Carries out one spectrometer command. Returns the length of the reply data, or -1 to refuse. */
static int spectrometer_command(int cmd, int is_read, const unsigned char *d, unsigned int len, unsigned char *out)
{
    static const unsigned int version = 0x030500;
    unsigned int value = 0, k;
    switch (cmd) {
    case NNO_CMD_VERSION:
        return put(out, &version, 4);
    case NNO_CMD_SERIAL_NUMBER:
        return put(out, eeprom.serial, 8);
    case NNO_CMD_MODEL_NAME:
        if (is_read)
            return put(out, eeprom.model, 16);
        if (len < 16 || d[15] != 0)
            return -1;
        memcpy(eeprom.model, d, 16);
        return 0;
    case NNO_CMD_BLE_DISP_NAME:
        return put(out, eeprom.ble_name, 28);
    case NNO_CMD_DEVICE_STATUS:
        value = 0x01 | (bluetooth ? 0x04 : 0) | (dlpc_enabled && (dlpc_mask & 1) ? 0x08 : 0) | (lamp_on_battery ? 0x10 : 0) | errors;
        return put(out, &value, 4);
    case NNO_CMD_RESET_ERROR_STATUS:
        errors = 0;
        return 0;
    case NNO_CMD_CLEAR_SPECIFIC_ERROR:
        memcpy(&value, d, 4);
        errors &= ~value;
        return 0;
    case NNO_CMD_RESET_LAMP_AUTO_OFF_TIMING:
        return 0;
    case NNO_CMD_RESET_TIVA:
        reset_settings();
        return 0;
    case NNO_CMD_GOTO_TIVA_BOOTLOADER:
        bootloader = 1;
        return 0;
    case NNO_CMD_DLPC_ENABLE:
        dlpc_enabled = d[0];
        dlpc_mask = d[1];
        return 0;
    case NNO_CMD_SCAN_CONTROLS_DLPC_ONOFF:
        scan_controls = d[0];
        return 0;
    case NNO_CMD_NUM_REPEATS:
        value = d[0] | d[1] << 8;
        if (value < 1 || value > 1000)
            return -1;
        repeats = value;
        return 0;
    case NNO_CMD_FIXED_PGA:
        if (d[0] && d[1] && !valid_gain(d[1]))
            return -1;
        fixed_pga = d[0] ? d[1] : 0;
        return 0;
    case NNO_CMD_PGA:
        if (is_read) {
            out[0] = fixed_pga ? fixed_pga : pga;
            return 1;
        }
        if (!valid_gain(d[0]))
            return -1;
        fixed_pga = d[0];
        return 0;
    case NNO_CMD_ESTIMATED_SCAN_TIME:
        value = repeats * repeat_time_us() / 1000;
        return put(out, &value, 4);
    case NNO_CMD_NUM_SCAN_CFG:
        value = 1;
        return put(out, &value, 2);
    case NNO_CMD_PERFORM_SCAN:
        perform_scan();
        return 0;
    case NNO_CMD_SCAN_COMPLETE:
        out[0] = scanned;
        return 1;
    case NNO_CMD_SAVE_REFCAL_PERFORMED:
        if (!scanned)
            return -1;
        reference = scan;
        return 0;
    case NNO_CMD_FILE_GET_READSIZE:
        return select_file(d[0], out);
    case NNO_CMD_FILE_GET_DATA:
        value = read_size - read_pos < 60 ? read_size - read_pos : 60;
        put(out, read_file + read_pos, value);
        read_pos += value;
        return value;
    case NNO_CMD_FILE_SET_WRITESIZE:
        memcpy(&write_size, d, 4);
        write_action = d[4];
        write_buf = realloc(write_buf, write_size);
        write_pos = 0;
        return 0;
    case NNO_CMD_FILE_WRITE_DATA:
        return write_file(d, len);
    case NNO_CMD_CALIB_STRUCT:
        if (is_read)
            return put(out, &eeprom.calib, sizeof eeprom.calib);
        memcpy(&eeprom.calib, d, sizeof eeprom.calib);
        return 0;
    case NNO_CMD_CALIB_GENERIC:
        eeprom.calib = generic_calib;
        return 0;
    case NNO_CMD_CALIB_BACKUP:
        default_calib = eeprom.calib;
        return 0;
    case NNO_CMD_CALIB_RESTORE:
        eeprom.calib = default_calib;
        return 0;
    case NNO_CMD_EEPROM_WIPE:
        wipe_eeprom(d[0]);
        return 0;
    case NNO_CMD_EEPROM_MASS_ERASE:
        memset(&eeprom, 0, sizeof eeprom);
        return 0;
    case NNO_CMD_FACTORY_EEPROM_CHECKSUM:
        for (k = 0; k < sizeof factory_eeprom; k++)
            value += ((const unsigned char *)&factory_eeprom)[k];
        return put(out, &value, 4);
    case NNO_CMD_RESTORE_FACTORY_EEPROM:
        eeprom = factory_eeprom;
        return 0;
    case NNO_CMD_LAMP_USAGE:
        if (is_read)
            return put(out, &eeprom.lamp_usage, 8);
        memcpy(&eeprom.lamp_usage, d, 8);
        return 0;
    case NNO_CMD_LAMP_PARAM:
        return put(out, eeprom.lamp_param, 16);
    case NNO_CMD_BLUETOOTH:
        bluetooth = d[0];
        return 0;
    case NNO_CMD_BLE_EXIST:
        out[0] = 1;
        return 1;
    case NNO_CMD_BUTTON_LOCK:
        if (is_read)
            return put(out, &button_lock, 1);
        button_lock = d[0];
        return 0;
    case NNO_CMD_ACTIVATION_KEY:
        return 0;
    case NNO_CMD_ACTIVATION_RESULT:
        /* A licence check: no key activates this stand-in. */
        out[0] = 0;
        return 1;
    case NNO_CMD_FAN_DELAY_OFF:
        if (is_read)
            return put(out, &fan_delay, 4);
        memcpy(&fan_delay, d, 4);
        return 0;
    case NNO_CMD_BATT_CHARGER:
        if (is_read)
            return put(out, &charger, 1);
        charger = d[0];
        return 0;
    case NNO_CMD_LAMP_ON_BATTERY:
        lamp_on_battery = d[0];
        return 0;
    }
    return -1;
}

int hid_init(void)
{
    eeprom = start_eeprom;
    factory_eeprom = eeprom;
    default_calib = eeprom.calib;
    reset_settings();
    bootloader = 0;
    button_lock = 0;
    charger = 1;
    fan_delay = 5000;
    motor_speed = 50;
    memset(&scan_config, 0, sizeof scan_config);
    scan_config.scan_type = 2;
    strcpy(scan_config.config_name, "Column 1");
    scan_config.num_repeats = 6;
    scan_config.num_sections = 1;
    scan_config.section[0] = (slewScanSection){ 0, 6, 900, 1700, 228, 0 };
    take_scan(&reference, 1, 1, 1);
    scanned = 0;
    return 0;
}

int hid_exit(void)
{
    free(write_buf);
    write_buf = NULL;
    write_size = 0;
    return 0;
}

static wchar16 *utf16(const char *s, int len)
{
    wchar16 *w = calloc(len + 1, sizeof *w);
    int i;
    for (i = 0; i < len && s[i]; i++)
        w[i] = (unsigned char)s[i];
    return w;
}

static int utf16_equal(const wchar16 *w, const char *s, int len)
{
    int i;
    for (i = 0; i < len && s[i]; i++)
        if (w[i] != (unsigned char)s[i])
            return 0;
    return w[i] == 0;
}

static struct hid_device_info *add_device(struct hid_device_info *next, unsigned short product_id, const char *product, const char *serial)
{
    struct hid_device_info *info = calloc(1, sizeof *info);
    info->vendor_id = VENDOR_ID;
    info->product_id = product_id;
    info->serial_number = utf16(serial, 8);
    info->manufacturer_string = utf16("Stand-in", 8);
    info->product_string = utf16(product, 32);
    info->next = next;
    return info;
}

struct hid_device_info *hid_enumerate(unsigned short vendor_id, unsigned short product_id)
{
    struct hid_device_info *list = NULL;
    if (vendor_id != 0 && vendor_id != VENDOR_ID)
        return NULL;
    if (product_id == 0 || product_id == MOTOR_ID)
        list = add_device(list, MOTOR_ID, "Motor stand-in", "M0000001");
    if (product_id == 0 || product_id == SPECTROMETER_ID)
        list = add_device(list, SPECTROMETER_ID, "Spectrometer stand-in", eeprom.serial);
    return list;
}

void hid_free_enumeration(struct hid_device_info *list)
{
    while (list != NULL) {
        struct hid_device_info *next = list->next;
        free(list->serial_number);
        free(list->manufacturer_string);
        free(list->product_string);
        free(list);
        list = next;
    }
}

hid_device *hid_open(unsigned short vendor_id, unsigned short product_id, const wchar16 *serial)
{
    if (vendor_id != VENDOR_ID)
        return NULL;
    if (product_id == SPECTROMETER_ID && (serial == NULL || utf16_equal(serial, eeprom.serial, 8))) {
        bootloader = 0;
        spectrometer.has_reply = 0;
        return &spectrometer;
    }
    if (product_id == MOTOR_ID && (serial == NULL || utf16_equal(serial, "M0000001", 8))) {
        motor.has_reply = 0;
        return &motor;
    }
    return NULL;
}

void hid_close(hid_device *dev)
{
}

/* Motor request: [1] command (1 start, 2 stop, 3 speed), [2] speed. Reply: [0] the command,
   [1] 0 done or 1 refused. */
static void motor_command(const unsigned char *request)
{
    int ok = request[1] == 1 || request[1] == 2 || (request[1] == 3 && request[2] >= 1 && request[2] <= 100);
    if (ok && request[1] == 3)
        motor_speed = request[2];
    memset(motor.reply, 0, 64);
    motor.reply[0] = request[1];
    motor.reply[1] = !ok;
    motor.has_reply = 1;
}

int hid_write(hid_device *dev, const unsigned char *data, size_t length)
{
    unsigned char request[65] = { 0 }, *reply = spectrometer.reply;
    unsigned int len;
    int n;
    memcpy(request, data, length < 65 ? length : 65);
    if (dev == &motor) {
        motor_command(request);
        return (int)length;
    }
    if (bootloader)
        return (int)length;
    len = request[3] | request[4] << 8;
    len = len < 2 ? 0 : (len - 2 > 58 ? 58 : len - 2);
    memset(reply, 0, 64);
    n = spectrometer_command(request[5] | request[6] << 8, request[1] & 0x80, request + 7, len, reply + 4);
    if (n < 0) {
        errors |= ERROR_REFUSED_COMMAND;
        reply[0] = REFUSED;
        n = 0;
    }
    reply[1] = request[2];
    reply[2] = n & 0xFF;
    reply[3] = n >> 8;
    spectrometer.has_reply = 1;
    return (int)length;
}

int hid_read_timeout(hid_device *dev, unsigned char *data, size_t length, int milliseconds)
{
    if (!dev->has_reply)
        return 0;
    dev->has_reply = 0;
    memcpy(data, dev->reply, length < 64 ? length : 64);
    return length < 64 ? (int)length : 64;
}
