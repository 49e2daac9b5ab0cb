/*
 * STAND-IN do driver WinDivert (WinDivert.dll + driver de kernel do Windows), para rodar o
 * programa no Linux. Escrito só a partir das declarações de src/Services/WinDivertNative.cs.
 * O build do programa compila este arquivo com gcc para um .so ELF com o nome literal
 * "WinDivert.dll", que é o nome que os DllImport carregam.
 *
 * O que faz:
 * - WinDivertOpen: valida filtro (não vazio), camada, prioridade e flags e devolve um handle
 *   (nunca NULL nem INVALID_HANDLE_VALUE); parâmetro inválido dá INVALID_HANDLE_VALUE com
 *   ERROR_INVALID_PARAMETER (87).
 * - WinDivertRecv: nenhum pacote é capturado aqui, então bloqueia (mutex + condvar) até o handle
 *   ser fechado e aí falha com ERROR_OPERATION_ABORTED (995). Handle fechado/desconhecido falha
 *   na hora com ERROR_INVALID_HANDLE (6).
 * - WinDivertSend: aceita o pacote em handle da camada de rede aberto sem RecvOnly e informa o
 *   tamanho enviado (o pacote não vai pra rede); senão ERROR_INVALID_PARAMETER.
 * - WinDivertSetParam: valida e guarda QueueLength/QueueTime/QueueSize.
 * - WinDivertClose: fecha o handle e acorda quem está em Recv. Handles nunca são reaproveitados,
 *   então Close/Recv repetidos num handle já fechado só falham com ERROR_INVALID_HANDLE.
 * - WinDivertHelperCalcChecksums: recalcula de verdade, conforme as flags, o checksum do
 *   cabeçalho IPv4 e os de ICMP, TCP e UDP (IPv4) e ICMPv6, TCP e UDP (IPv6 sem cabeçalhos de
 *   extensão). Fragmentos IPv4 só recebem o checksum do cabeçalho IP.
 *
 * O que não faz: não intercepta nem injeta tráfego, não interpreta a linguagem de filtro.
 * Os códigos de erro do Windows vão em errno, que o .NET devolve em Marshal.GetLastWin32Error
 * para DllImport com SetLastError = true.
 */

#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;                 /* bool do C# sem MarshalAs = BOOL de 4 bytes */
typedef void *HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPERATION_ABORTED 995

/* Camadas, flags e parâmetros como WinDivertNative.cs os declara. */
#define LAYER_NETWORK 0
#define LAYER_NETWORK_FORWARD 1
#define LAYER_REFLECT 4
#define FLAG_RECV_ONLY 0x0004
#define FLAG_ALL 0x003F
#define PRIORITY_MAX 30000
#define PARAM_QUEUE_LENGTH 0
#define PARAM_QUEUE_TIME 1
#define PARAM_QUEUE_SIZE 2
#define QUEUE_LENGTH_MAX 16384ULL
#define QUEUE_TIME_MAX 8000ULL
#define QUEUE_SIZE_MAX 33554432ULL

#define CHECKSUM_NO_IP 0x01
#define CHECKSUM_NO_ICMP 0x02
#define CHECKSUM_NO_ICMPV6 0x04
#define CHECKSUM_NO_TCP 0x08
#define CHECKSUM_NO_UDP 0x10

#define HANDLE_BASE 0x1000
#define HANDLE_STEP 4

struct divert_handle {
    int closed;
    uint32_t layer;
    uint64_t flags;
    uint64_t params[3];
};

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t closed_cond = PTHREAD_COND_INITIALIZER;
static struct divert_handle **table;
static size_t table_count;
static size_t table_capacity;

static HANDLE encode_handle(size_t index)
{
    return (HANDLE)(uintptr_t)(HANDLE_BASE + index * HANDLE_STEP);
}

/* Chamar com table_lock. Devolve o handle aberto ou NULL. */
static struct divert_handle *lookup_open(HANDLE handle)
{
    uintptr_t value = (uintptr_t)handle;
    if (value < HANDLE_BASE || (value - HANDLE_BASE) % HANDLE_STEP != 0)
        return NULL;
    size_t index = (value - HANDLE_BASE) / HANDLE_STEP;
    if (index >= table_count || table[index]->closed)
        return NULL;
    return table[index];
}

static int filter_is_empty(const char *filter)
{
    if (filter == NULL)
        return 1;
    for (; *filter; filter++) {
        if (*filter != ' ' && *filter != '\t' && *filter != '\r' && *filter != '\n')
            return 0;
    }
    return 1;
}

EXPORT HANDLE WinDivertOpen(const char *filter, uint32_t layer, int16_t priority, uint64_t flags)
{
    if (filter_is_empty(filter) || layer > LAYER_REFLECT
        || priority > PRIORITY_MAX || priority < -PRIORITY_MAX || (flags & ~(uint64_t)FLAG_ALL) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }

    struct divert_handle *state = calloc(1, sizeof *state);
    if (state == NULL) {
        errno = ENOMEM;
        return INVALID_HANDLE_VALUE;
    }
    state->layer = layer;
    state->flags = flags;

    pthread_mutex_lock(&table_lock);
    if (table_count == table_capacity) {
        size_t capacity = table_capacity ? table_capacity * 2 : 16;
        struct divert_handle **grown = realloc(table, capacity * sizeof *grown);
        if (grown == NULL) {
            pthread_mutex_unlock(&table_lock);
            free(state);
            errno = ENOMEM;
            return INVALID_HANDLE_VALUE;
        }
        table = grown;
        table_capacity = capacity;
    }
    size_t index = table_count++;
    table[index] = state;
    pthread_mutex_unlock(&table_lock);

    errno = 0;
    return encode_handle(index);
}

EXPORT BOOL WinDivertRecv(HANDLE handle, void *packet, uint32_t packet_len, uint32_t *recv_len, void *addr)
{
    (void)packet;
    (void)packet_len;
    (void)addr;
    if (recv_len != NULL)
        *recv_len = 0;

    pthread_mutex_lock(&table_lock);
    struct divert_handle *state = lookup_open(handle);
    if (state == NULL) {
        pthread_mutex_unlock(&table_lock);
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    /* Nada chega por este handle: espera o Close. */
    while (!state->closed)
        pthread_cond_wait(&closed_cond, &table_lock);
    pthread_mutex_unlock(&table_lock);

    errno = ERROR_OPERATION_ABORTED;
    return 0;
}

EXPORT BOOL WinDivertSend(HANDLE handle, const void *packet, uint32_t packet_len, uint32_t *send_len, const void *addr)
{
    (void)addr;
    pthread_mutex_lock(&table_lock);
    struct divert_handle *state = lookup_open(handle);
    int can_send = state != NULL
        && (state->layer == LAYER_NETWORK || state->layer == LAYER_NETWORK_FORWARD)
        && !(state->flags & FLAG_RECV_ONLY);
    pthread_mutex_unlock(&table_lock);

    if (state == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!can_send || packet == NULL || packet_len == 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (send_len != NULL)
        *send_len = packet_len;
    errno = 0;
    return 1;
}

EXPORT BOOL WinDivertClose(HANDLE handle)
{
    pthread_mutex_lock(&table_lock);
    struct divert_handle *state = lookup_open(handle);
    if (state == NULL) {
        pthread_mutex_unlock(&table_lock);
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    state->closed = 1;
    pthread_cond_broadcast(&closed_cond);
    pthread_mutex_unlock(&table_lock);
    errno = 0;
    return 1;
}

EXPORT BOOL WinDivertSetParam(HANDLE handle, uint32_t param, uint64_t value)
{
    static const uint64_t maxima[3] = { QUEUE_LENGTH_MAX, QUEUE_TIME_MAX, QUEUE_SIZE_MAX };

    pthread_mutex_lock(&table_lock);
    struct divert_handle *state = lookup_open(handle);
    if (state == NULL) {
        pthread_mutex_unlock(&table_lock);
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (param > PARAM_QUEUE_SIZE || value == 0 || value > maxima[param]) {
        pthread_mutex_unlock(&table_lock);
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    state->params[param] = value;
    pthread_mutex_unlock(&table_lock);
    errno = 0;
    return 1;
}

/* ---- Checksums (soma em complemento de um, palavras de 16 bits big-endian) ---- */

static uint32_t sum_bytes(uint32_t sum, const uint8_t *data, size_t len)
{
    while (len >= 2) {
        sum += ((uint32_t)data[0] << 8) | data[1];
        data += 2;
        len -= 2;
    }
    if (len)
        sum += (uint32_t)data[0] << 8;
    return sum;
}

static uint16_t fold(uint32_t sum)
{
    while (sum >> 16)
        sum = (sum & 0xFFFF) + (sum >> 16);
    return (uint16_t)~sum;
}

static void store16(uint8_t *at, uint16_t value)
{
    at[0] = (uint8_t)(value >> 8);
    at[1] = (uint8_t)value;
}

/* Checksum de transporte com pseudo-cabeçalho já somado em pseudo_sum; offset = campo checksum. */
static void transport_checksum(uint8_t *segment, size_t len, size_t offset, uint32_t pseudo_sum, int is_udp)
{
    store16(segment + offset, 0);
    uint16_t checksum = fold(sum_bytes(pseudo_sum, segment, len));
    if (is_udp && checksum == 0)
        checksum = 0xFFFF; /* em UDP, 0 significa "sem checksum" */
    store16(segment + offset, checksum);
}

static BOOL checksums_ipv4(uint8_t *packet, uint32_t len, uint64_t flags)
{
    if (len < 20)
        return 0;
    size_t header_len = (size_t)(packet[0] & 0x0F) * 4;
    size_t total_len = ((size_t)packet[2] << 8) | packet[3];
    if (header_len < 20 || total_len < header_len || total_len > len)
        return 0;

    if (!(flags & CHECKSUM_NO_IP)) {
        store16(packet + 10, 0);
        store16(packet + 10, fold(sum_bytes(0, packet, header_len)));
    }

    /* Fragmento (MF ou offset != 0): o checksum de transporte cobre o datagrama inteiro. */
    uint16_t fragment = (uint16_t)(((uint16_t)packet[6] << 8) | packet[7]);
    if (fragment & 0x3FFF)
        return 1;

    uint8_t protocol = packet[9];
    uint8_t *payload = packet + header_len;
    size_t payload_len = total_len - header_len;
    uint32_t pseudo = sum_bytes(0, packet + 12, 8) + protocol + (uint32_t)payload_len;

    if (protocol == 6 && !(flags & CHECKSUM_NO_TCP) && payload_len >= 20)
        transport_checksum(payload, payload_len, 16, pseudo, 0);
    else if (protocol == 17 && !(flags & CHECKSUM_NO_UDP) && payload_len >= 8)
        transport_checksum(payload, payload_len, 6, pseudo, 1);
    else if (protocol == 1 && !(flags & CHECKSUM_NO_ICMP) && payload_len >= 4)
        transport_checksum(payload, payload_len, 2, 0, 0);
    return 1;
}

static BOOL checksums_ipv6(uint8_t *packet, uint32_t len, uint64_t flags)
{
    if (len < 40)
        return 0;
    size_t payload_len = ((size_t)packet[4] << 8) | packet[5];
    if (40 + payload_len > len)
        return 0;

    uint8_t next_header = packet[6];
    uint8_t *payload = packet + 40;
    uint32_t pseudo = sum_bytes(0, packet + 8, 32) + (uint32_t)payload_len + next_header;

    if (next_header == 6 && !(flags & CHECKSUM_NO_TCP) && payload_len >= 20)
        transport_checksum(payload, payload_len, 16, pseudo, 0);
    else if (next_header == 17 && !(flags & CHECKSUM_NO_UDP) && payload_len >= 8)
        transport_checksum(payload, payload_len, 6, pseudo, 1);
    else if (next_header == 58 && !(flags & CHECKSUM_NO_ICMPV6) && payload_len >= 4)
        transport_checksum(payload, payload_len, 2, pseudo, 0);
    return 1;
}

EXPORT BOOL WinDivertHelperCalcChecksums(void *packet, uint32_t packet_len, void *addr, uint64_t flags)
{
    (void)addr;
    BOOL ok = 0;
    if (packet != NULL && packet_len > 0) {
        uint8_t *bytes = packet;
        switch (bytes[0] >> 4) {
        case 4: ok = checksums_ipv4(bytes, packet_len, flags); break;
        case 6: ok = checksums_ipv6(bytes, packet_len, flags); break;
        }
    }
    errno = ok ? 0 : ERROR_INVALID_PARAMETER;
    return ok;
}
