/* The spectrum library's data types as src/Types.cs lays them out, byte for byte, shared by the
   stand-ins dlpspec.c and hidapi.c. */
#ifndef DLPSPEC_H
#define DLPSPEC_H

#include <stdint.h>

#define ADC_DATA_LEN 864

#pragma pack(push, 1)
typedef struct {
    double ShiftVectorCoeffs[3];
    double PixelToWavelengthCoeffs[3];
} calibCoeffs;

typedef struct {
    uint8_t year, month, day, day_of_week, hour, minute, second; /* year since 2000 */
} DeviceDateTime;

typedef struct {
    uint8_t section_scan_type, width_px;
    uint16_t wavelength_start_nm, wavelength_end_nm, num_patterns, exposure_time;
} slewScanSection;

typedef struct {
    uint8_t scan_type;
    uint16_t scanConfigIndex;
    char ScanConfig_serial_number[8];
    char config_name[40];
    uint16_t num_repeats;
    uint8_t num_sections;
    slewScanSection section[5];
} slewScanConfig;

typedef struct {
    DeviceDateTime date_time;
    int16_t system_temp_hundredths, detector_temp_hundredths;
    uint16_t humidity_hundredths, lamp_pd;
    calibCoeffs calibration_coeffs;
    char serial_number[8];
    uint16_t adc_data_length;
    uint8_t black_pattern_first, black_pattern_period, pga;
} scanDataHead;

typedef struct {
    scanDataHead head;
    slewScanConfig slewCfg;
    int32_t adc_data[ADC_DATA_LEN];
} uScanData;

typedef struct {
    scanDataHead head;
    slewScanConfig cfg;
    double wavelength[ADC_DATA_LEN];
    int32_t intensity[ADC_DATA_LEN];
    int32_t length;
} scanResults;
#pragma pack(pop)

/* Exposure time in microseconds of each EXP_TIME index. */
static const unsigned int exp_time_us[7] = { 635, 1270, 2540, 5080, 15240, 30480, 60960 };

/* Wavelength of pattern i of a section: spread evenly from its start to its end. */
static inline double section_nm(const slewScanSection *s, int i)
{
    if (s->num_patterns < 2)
        return s->wavelength_start_nm;
    return s->wavelength_start_nm + i * (double)(s->wavelength_end_nm - s->wavelength_start_nm) / (s->num_patterns - 1);
}

#endif
