/* Stand-in for Windows' raw-socket receive-all mode (SIO_RCVALL), preloaded under Mono: a raw IP socket of
   protocol 0 becomes a packet socket on the interface that holds the bound address. All else passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <linux/filter.h>
#include <linux/if_ether.h>
#include <linux/if_packet.h>
#include <string.h>

static int is_packet_socket(int fd) { int domain = 0; socklen_t length = sizeof domain; return getsockopt(fd, SOL_SOCKET, SO_DOMAIN, &domain, &length) == 0 && domain == AF_PACKET; }
#define ethernet_type(family) htons(family == AF_INET ? ETH_P_IP : ETH_P_IPV6)
static void *address_of(const struct sockaddr *a) { return a->sa_family == AF_INET ? (void *)&((struct sockaddr_in *)a)->sin_addr : (void *)&((struct sockaddr_in6 *)a)->sin6_addr; }

int socket(int domain, int type, int protocol) {
	int (*real)(int, int, int) = dlsym(RTLD_NEXT, "socket");
	if ((domain == AF_INET || domain == AF_INET6) && (type & 0xf) == SOCK_RAW && protocol == 0) return real(AF_PACKET, (type & ~0xf) | SOCK_DGRAM, ethernet_type(domain));
	return real(domain, type, protocol);
}

int setsockopt(int fd, int level, int name, const void *value, socklen_t length) {
	int (*real)(int, int, int, const void *, socklen_t) = dlsym(RTLD_NEXT, "setsockopt");
	return (level == IPPROTO_IP || level == IPPROTO_IPV6) && is_packet_socket(fd) ? 0 : real(fd, level, name, value, length);
}

int bind(int fd, const struct sockaddr *address, socklen_t length) {
	int (*real)(int, const struct sockaddr *, socklen_t) = dlsym(RTLD_NEXT, "bind");
	int family = address->sa_family, size = family == AF_INET ? 4 : 16;
	if ((family != AF_INET && family != AF_INET6) || !is_packet_socket(fd)) return real(fd, address, length);
	struct ifaddrs *all, *i;
	if (getifaddrs(&all) != 0) return -1;
	for (i = all; i && !(i->ifa_addr && i->ifa_addr->sa_family == family && memcmp(address_of(i->ifa_addr), address_of(address), size) == 0); i = i->ifa_next) { }
	if (!i) { freeifaddrs(all); errno = EADDRNOTAVAIL; return -1; }
	struct sockaddr_ll link = { .sll_family = AF_PACKET, .sll_protocol = ethernet_type(family), .sll_ifindex = if_nametoindex(i->ifa_name) };
	/* On the loopback each packet is both sent and received: keep the received copy only. */
	struct sock_filter code[] = { BPF_STMT(BPF_LD | BPF_B | BPF_ABS, SKF_AD_OFF + SKF_AD_PKTTYPE), BPF_JUMP(BPF_JMP | BPF_JEQ | BPF_K, PACKET_OUTGOING, 0, 1), BPF_STMT(BPF_RET | BPF_K, 0), BPF_STMT(BPF_RET | BPF_K, 0xffff) };
	struct sock_fprog program = { 4, code };
	if (i->ifa_flags & IFF_LOOPBACK) setsockopt(fd, SOL_SOCKET, SO_ATTACH_FILTER, &program, sizeof program);
	freeifaddrs(all);
	return real(fd, (struct sockaddr *)&link, sizeof link);
}

int ioctl(int fd, unsigned long request, void *argument) {
	int (*real)(int, unsigned long, void *) = dlsym(RTLD_NEXT, "ioctl");
	return (unsigned int)request == 0x98000001u && is_packet_socket(fd) ? 0 : real(fd, request, argument);
}
