/* A small replacement of the spectrum library: only the functions that the library calls. A scan
   blob is the packed uScanData itself. Failures are negative. */
#include <string.h>
#include "dlpspec.h"

#define DLPSPEC_FAIL (-1)

unsigned int dlpspec_scan_get_exp_time_us(int t)
{
    return t >= 0 && t < 7 ? exp_time_us[t] : 0;
}

int dlpspec_scan_write_data(const uScanData *data, void *buf, unsigned int size)
{
    if (size < sizeof *data)
        return DLPSPEC_FAIL;
    memcpy(buf, data, sizeof *data);
    return 0;
}

int dlpspec_scan_read_data(void *buf, unsigned int size)
{
    return size < sizeof(uScanData) ? DLPSPEC_FAIL : 0;
}

/* Drops the black samples, takes each other sample less the last black one as an intensity and
   spreads the wavelengths over the sections. */
int dlpspec_scan_interpret(const void *buf, unsigned int size, scanResults *res, int scramble)
{
    const uScanData *data = buf;
    int i, s, n = 0, black = 0, period, next_black;
    if (size < sizeof *data)
        return DLPSPEC_FAIL;
    period = data->head.black_pattern_period;
    next_black = period ? data->head.black_pattern_first : -1;
    res->head = data->head;
    res->cfg = data->slewCfg;
    for (i = 0; i < data->head.adc_data_length && i < ADC_DATA_LEN; i++) {
        if (i == next_black) {
            black = data->adc_data[i];
            next_black += period + 1;
        } else if (n < ADC_DATA_LEN) {
            res->intensity[n++] = data->adc_data[i] - black;
        }
    }
    n = 0;
    for (s = 0; s < data->slewCfg.num_sections && s < 5; s++)
        for (i = 0; i < data->slewCfg.section[s].num_patterns && n < ADC_DATA_LEN; i++)
            res->wavelength[n++] = section_nm(&data->slewCfg.section[s], i);
    res->length = n;
    return 0;
}

/* Interprets the reference and puts its intensities, linearly interpolated, on the sample's
   wavelengths. The correction matrix is not used. */
int dlpspec_scan_interpReference(const void *ref, unsigned int ref_size, const void *matrix, unsigned int matrix_size,
                                 const scanResults *sample, scanResults *ref_out, int scramble)
{
    static scanResults r;
    int i, j;
    if (dlpspec_scan_interpret(ref, ref_size, &r, scramble) < 0 || r.length == 0)
        return DLPSPEC_FAIL;
    ref_out->head = r.head;
    ref_out->cfg = r.cfg;
    ref_out->length = sample->length;
    for (i = 0; i < sample->length; i++) {
        double nm = sample->wavelength[i], t;
        for (j = 0; j < r.length - 2 && r.wavelength[j + 1] < nm; j++)
            ;
        ref_out->wavelength[i] = nm;
        if (r.length == 1 || nm <= r.wavelength[0]) {
            ref_out->intensity[i] = r.intensity[0];
        } else if (nm >= r.wavelength[r.length - 1]) {
            ref_out->intensity[i] = r.intensity[r.length - 1];
        } else {
            t = (nm - r.wavelength[j]) / (r.wavelength[j + 1] - r.wavelength[j]);
            ref_out->intensity[i] = (int)(r.intensity[j] + t * (r.intensity[j + 1] - r.intensity[j]) + 0.5);
        }
    }
    return 0;
}
