#!/usr/bin/env python3
# Stand-in for the controller device, for trying and testing the programs here.
# It answers the frames the programs send (serial pty, TCP, UDP or BACnet/IP), does the work
# they ask for, and writes what it received into its output folder (--out).
# Standard library only. Runs until killed; prints "ready ..." once it listens or links.
# Error answers (address, function + 0x80, code): 1 unknown function or command; 2 not possible
# (register past the end, data outside an upload mode, malformed 0x7F frame); 3 bad length or
# value (0x7F 0x0F: wrong password); 4 password needed.
import argparse, fcntl, os, select, signal, socket, struct, sys, tempfile, termios, time, tty

SPEEDS = [2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 76800, 115200, 230400, 250000, 500000]
FILES = {0: 'project.bin', 2: 'regsdefvals.bin', 3: 'alarms.bin', 5: 'regsdescr.bin', 7: 'menuctrl.bin', 9: 'bacnetconf.bin'}
NOSEQ = ('ELP09', 'ELP07', 'ELP10')  # names whose upload data frames carry no sequence byte
TCGETS2 = 0x802C542A  # _IOR('T', 0x2A, struct termios2): 44 bytes, c_ospeed at offset 40 (x86_64, arm64)
LENGTHS = {0x11: 2, 0x03: 6, 0x49: 3, 0x7E: 7, 78: 9, 125: 18, 0x3F: 3}  # whole frame, without CRC
UPLOAD_LENGTHS = {0x0F: 11, 0x0E: 11, 16: 23, 17: 23, 18: 23, 19: 23}
GAP = 0.2  # idle gap (s) after which an incomplete frame is dropped

def crc16(b):
    crc = 0xFFFF
    for c in b:
        crc ^= c
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc

def crc_ok(b):
    return len(b) >= 4 and crc16(b[:-2]) == b[-2] | b[-1] << 8

def with_crc(b):
    return b + struct.pack('<H', crc16(b))

def short(b):
    return b.hex(' ') if len(b) <= 16 else b[:16].hex(' ') + ' ... (%d bytes)' % len(b)

def log(text):
    print(text, flush=True)

class Device:
    def __init__(self, a):
        self.addr, self.name, self.speed, self.out = a.addr, a.name, a.speed, a.out
        self.password = a.password.encode('latin-1')[:8].ljust(8, b'\0') if a.password else None
        self.unlocked = False
        self.commode = 0
        self.mode = None       # current upload mode (key of FILES)
        self.seq = None        # last sequence number appended in that mode
        self.imghash = bytes(20)  # MD5 + length of the images, as sent with 0x7F 19
        self.regs = [(i + 1) * 0x9E37 & 0xFFFF for i in range(a.registers)]
        self.save_regs()
        self.instance = a.instance if a.instance is not None else 1000 + a.addr
        self.props = {77: a.name, 44: a.firmware, 70: a.model, 12: a.software, 28: a.description}
        # --silent HEX[:COUNT]: no answer to the first COUNT (default every) frames that begin, after
        # the address, with those bytes, as when frames are lost on the line
        self.silent = {bytes.fromhex(s.split(':')[0]): int(s.split(':')[1]) if ':' in s else -1 for s in a.silent}

    def save(self, name, data, how='wb', offset=None):
        with open(os.path.join(self.out, name), how) as f:
            if offset is not None:
                f.seek(offset)
            f.write(data)

    def save_regs(self):
        self.save('registers.bin', b''.join(struct.pack('>H', r) for r in self.regs))

    def on_frame(self, buf, encap):
        """A frame as received (with CRC, or behind the 6-byte header): answer to send or None."""
        if encap:
            if not crc_ok(buf):
                log('bad CRC: ' + short(buf))
                return None
            req = buf[:-2]
        else:
            if len(buf) < 8 or buf[2] or buf[3] or len(buf) - 6 != buf[4] << 8 | buf[5]:
                log('bad header: ' + short(buf))
                return None
            req = buf[6:]
        self.note = ''
        ans = self.process(req)
        log('%s -> %s %s' % (short(req), short(ans) if ans else 'no answer', self.note))
        if ans is None:
            return None
        return with_crc(ans) if encap else buf[:4] + struct.pack('>H', len(ans)) + ans

    def error(self, f, code, why):
        self.note = why
        return bytes([f[0], f[1] | 0x80, code])

    def process(self, f):
        """A frame without CRC: answer without CRC, or None to stay silent."""
        if len(f) < 2 or f[0] != self.addr:
            self.note = '(not for me)'
            return None
        for key, left in self.silent.items():
            if left and f[1:].startswith(key):
                self.silent[key] = left - 1
                self.note = '(lost, --silent)'
                return None
        a, fn, d = f[0], f[1], f[2:]
        if fn in LENGTHS and len(f) != LENGTHS[fn] or fn == 0x10 and len(f) < 7:
            return self.error(f, 3, 'bad length')
        if fn == 0x11:  # bytes 2-6: version 1.0, speed index, line mode, password set; then the name
            self.note = 'identify'
            si = SPEEDS.index(self.speed) if self.speed in SPEEDS else 0xFF
            return bytes([a, 0x11, 1, 0, si, self.commode, 1 if self.password else 0]) + \
                self.name.encode('latin-1')[:11].ljust(11, b'\0')
        if fn == 0x7F and len(f) >= 3:
            return self.upload(f)
        if fn == 125:
            self.save('version.bin', d)
            self.note = 'version ' + d.hex()
            return f[:2]
        if fn == 0x3F and d == b'\x93':
            self.note = 'image hash query'
            return f[:3] + self.imghash
        if fn == 78:
            self.save('clock.bin', d)
            self.note = 'clock set to %02x:%02x:%02x day %d %02x.%02x.%02x' % tuple(d)
            return f[:2]
        if fn == 0x03:
            start, count = struct.unpack('>HH', d)
            if count < 1 or count > 127:
                return self.error(f, 3, 'read: bad count')
            vals = self.regs[start:start + count]
            self.note = 'read %d registers from %d (%d there)' % (count, start, len(vals))
            return bytes([a, 3, 2 * len(vals)]) + struct.pack('>%dH' % len(vals), *vals)
        if fn == 0x10:
            start, count = struct.unpack('>HH', d[:4])
            if count < 1 or d[4] != 2 * count or len(d) != 5 + 2 * count:
                return self.error(f, 3, 'write: bad count')
            if start + count > len(self.regs):
                return self.error(f, 2, 'write: past the last register')
            self.regs[start:start + count] = struct.unpack('>%dH' % count, d[5:])
            self.save_regs()
            self.note = 'wrote %d registers from %d' % (count, start)
            return f[:6]
        if fn == 0x49 and d[0] != 0:
            self.addr = d[0]
            self.note = 'address is now %d' % self.addr
            return f[:3]
        if fn == 0x7E and d[0] < len(SPEEDS):
            self.speed, self.commode = SPEEDS[d[0]], d[1]
            self.note = 'speed is now %d, mode %d (restart flag %d)' % (self.speed, d[1], d[4])
            return f[:7]
        if fn in (0x49, 0x7E):
            return self.error(f, 3, 'bad value')
        return self.error(f, 1, 'unknown function')

    def upload(self, f):
        c = f[2]
        if c in UPLOAD_LENGTHS and len(f) != UPLOAD_LENGTHS[c] or c == 0x01 and len(f) < 4 or c == 0x0B and len(f) < 7:
            return self.error(f, 2, 'bad length')
        if c == 0x0F:
            if self.password and f[3:11] != self.password:
                return self.error(f, 3, 'wrong password')
            self.unlocked = True
            self.note = 'password accepted'
            return f[:3]
        if self.password and not self.unlocked:
            return self.error(f, 4, 'password needed')
        if c in FILES:
            self.mode, self.seq = c, None
            self.save(FILES[c], b'')
            self.note = 'upload mode %d (%s)' % (c, FILES[c])
            return f[:3]
        if c == 0x01:
            if self.mode is None:
                return self.error(f, 2, 'data outside an upload mode')
            if self.name[:5] in NOSEQ:
                data = f[3:]
            elif f[3] == self.seq:
                self.note = 'resend of sequence %d, not appended' % f[3]
                return f[:3]
            else:
                self.seq, data = f[3], f[4:]
            self.save(FILES[self.mode], data, 'ab')
            self.note = '%d bytes appended to %s' % (len(data), FILES[self.mode])
            return f[:3]
        if c in (4, 6, 8, 10):
            self.mode = None
            self.note = 'upload finished'
            if c == 4:  # as a real program load, it resets the registers
                self.regs = [0] * len(self.regs)
                self.save_regs()
                self.note += ', registers cleared'
            return f[:3]
        if c == 0x0E:
            self.password = f[3:11] if any(f[3:11]) else None
            self.note = 'password set' if self.password else 'password removed'
            return f[:3]
        if c == 0x0B:
            off = struct.unpack('<I', f[3:7])[0]
            if off == 0 or not os.path.exists(os.path.join(self.out, 'pngimg.bin')):
                self.save('pngimg.bin', b'')  # a new image upload: the file anew, the kept hash is stale
                self.imghash = bytes(20)
            self.save('pngimg.bin', f[7:], 'r+b', off)
            self.note = '%d image bytes at %d' % (len(f) - 7, off)
            return f[:7]
        if 16 <= c <= 19:
            self.save('hash%d.bin' % c, f[3:23])
            if c == 19:
                self.imghash = f[3:23]
            self.note = 'hash %d kept: %s, length %d' % (c, f[3:19].hex(), struct.unpack('<I', f[19:23])[0])
            return f[:3]
        return self.error(f, 1, 'unknown upload command')

    # ---- BACnet/IP (ASHRAE 135 encodings, as 003_Communication/src/BACnet.cs writes and reads them) ----
    def bacnet(self, p):
        if len(p) < 7 or p[0] != 0x81 or p[1] not in (0x0A, 0x0B) or p[4] != 1 or p[5] & 0x80:
            return None
        ctl, i, dnet, snet = p[5], 6, None, None
        if ctl & 0x20:
            dnet, dadr = p[i:i + 2], p[i + 3:i + 3 + p[i + 2]]
            i += 3 + p[i + 2]
        if ctl & 0x08:
            snet, sadr = p[i:i + 2], p[i + 3:i + 3 + p[i + 2]]
            i += 3 + p[i + 2]
        if ctl & 0x20:
            i += 1  # hop count
        # answer NPDU: back to the source network if one was given, from the network it was sent to
        c, n = 0, b''
        if snet:
            c, n = c | 0x20, n + snet + bytes([len(sadr)]) + sadr
        if dnet and dnet != b'\xff\xff' and dadr:
            c, n = c | 0x08, n + dnet + bytes([len(dadr)]) + dadr
        npdu = bytes([1, c]) + n + (b'\xff' if snet else b'')
        apdu = self.bacnet_apdu(p[i:])
        if apdu is None:
            return None
        return b'\x81\x0a' + struct.pack('>H', 4 + len(npdu) + len(apdu)) + npdu + apdu

    def bacnet_apdu(self, q):
        oid = struct.pack('>I', 8 << 22 | self.instance)
        if q[:2] == b'\x10\x08':
            lo, hi, j = 0, 0x3FFFFF, 2
            while j < len(q):
                n, _, L, k = tag(q, j)
                v, j = int.from_bytes(q[k:k + L], 'big'), k + L
                lo, hi = (v, hi) if n == 0 else (lo, v)
            if not lo <= self.instance <= hi:
                log('Who-Is %d..%d: not in range' % (lo, hi))
                return None
            log('Who-Is -> I-Am %d' % self.instance)
            return b'\x10\x00\xc4' + oid + b'\x22\x05\xc4\x91\x03\x22\x01\x04'
        if len(q) < 4 or q[0] & 0xF8 != 0:  # only unsegmented confirmed requests
            log('BACnet APDU ignored: ' + short(q))
            return None
        inv, svc, b = q[2], q[3], q[4:]
        if svc == 0x0E:
            out, j = b'', 0
            while j < len(b):
                o = struct.unpack('>I', b[j + 1:j + 5])[0]
                if b[j] != 0x0C or b[j + 5] != 0x1E or o >> 22 != 8 or o & 0x3FFFFF not in (self.instance, 0x3FFFFF):
                    log('ReadPropertyMultiple ignored: ' + short(b))
                    return None
                props, j = [], j + 6
                while b[j] != 0x1F:
                    n, _, L, k = tag(b, j)
                    if n == 0:
                        props.append(int.from_bytes(b[k:k + L], 'big'))
                    j = k + L
                j += 1
                out += b'\x0c' + oid + b'\x1e'
                for pid in props:
                    out += ctx(2, pid)
                    if pid in self.props:
                        out += b'\x4e' + app(7, b'\0' + self.props[pid].encode()) + b'\x4f'
                    else:  # unknown-property error
                        out += b'\x5e\x91\x02\x91\x20\x5f'
                out += b'\x1f'
            log('ReadPropertyMultiple %s -> answered' % props)
            return bytes([0x30, inv, 0x0E]) + out
        if svc == 0x12:
            n0, _, L0, k = tag(b, 0)
            n1, _, L1, j = tag(b, k + L0)
            vendor, number = int.from_bytes(b[k:k + L0], 'big'), int.from_bytes(b[j:j + L1], 'big')
            n, c, L, k = tag(b, j + L1 + 1)
            if (n0, n1, vendor, number, b[j + L1], n, c, b[k + L:k + L + 1]) != (0, 1, 260, 1, 0x2E, 6, 0, b'\x2f'):
                log('ConfirmedPrivateTransfer ignored: ' + short(b))
                return None
            ans = self.on_frame(b[k:k + L], True)
            if ans is None:
                return None
            return bytes([0x30, inv, 0x12]) + b'\x0a\x01\x04\x19\x01\x2e' + app(6, ans) + b'\x2f'
        log('BACnet service %d ignored' % svc)
        return None

def tag(b, i):
    """Tag at b[i]: (tag number, context flag, length, start of content)."""
    t, i = b[i], i + 1
    L = t & 7
    if L == 5:
        L, i = b[i], i + 1
        if L == 254:
            L, i = int.from_bytes(b[i:i + 2], 'big'), i + 2
        elif L == 255:
            L, i = int.from_bytes(b[i:i + 4], 'big'), i + 4
    return t >> 4, t & 8, L, i

def ctx(n, v):
    v = v.to_bytes(max(1, (v.bit_length() + 7) // 8), 'big')
    return bytes([n << 4 | 8 | len(v)]) + v

def app(n, s):
    L = len(s)
    h = bytes([n << 4 | L]) if L < 5 else bytes([n << 4 | 5, L]) if L < 254 else bytes([n << 4 | 5, 254]) + struct.pack('>H', L)
    return h + s

def complete(buf, encap):
    return crc_ok(buf) if encap else len(buf) >= 6 and len(buf) >= 6 + (buf[4] << 8 | buf[5])

def line_speed(slave):
    """The speed the program set on the terminal (termios2 c_ospeed, also for non-standard speeds)."""
    return struct.unpack_from('<I', fcntl.ioctl(slave, TCGETS2, bytes(44)), 40)[0]

def serve(dev, fd, encap, slave=None):
    """Gathers frames from a stream (socket or pty master) and answers each in one write.
    slave: the pty's terminal; frames that come while its speed is not the device's are dropped."""
    buf, last = b'', time.time()
    while True:
        if select.select([fd], [], [], GAP)[0]:
            try:
                d = os.read(fd, 4096)
            except OSError:
                return
            if not d:
                return
            buf, last = buf + d, time.time()
        elif buf and time.time() - last > GAP:
            log('dropped (no valid frame): ' + short(buf))
            buf = b''
        if buf and complete(buf, encap):
            if slave is not None and line_speed(slave) != dev.speed:
                log('ignored: line at %d baud, device at %d: %s' % (line_speed(slave), dev.speed, short(buf)))
                ans = None
            else:
                ans = dev.on_frame(buf, encap)
            if ans:
                if slave is not None:  # what the program left unread is gone, as on a closed real port
                    termios.tcflush(slave, termios.TCIFLUSH)
                os.write(fd, ans)
            buf = b''

def main():
    ap = argparse.ArgumentParser(description='Stand-in for the controller device.')
    ap.add_argument('--addr', type=int, default=1)
    ap.add_argument('--name', default='CTRL1')
    ap.add_argument('--password', default=None)
    ap.add_argument('--speed', type=int, default=9600)
    ap.add_argument('--out', default=None, help='output folder (default: a new folder in /tmp)')
    ap.add_argument('--link', choices=['tcp-listen', 'tcp-connect', 'udp', 'serial', 'bacnet'], default='tcp-listen',
                    help='tcp-listen: the program is TCP client; tcp-connect: the program listens')
    ap.add_argument('--host', default='127.0.0.2')
    ap.add_argument('--port', type=int, default=None, help='default 502, bacnet 47808')
    ap.add_argument('--path', default='/tmp/ttyCTRL', help='serial: where the pty is linked')
    ap.add_argument('--no-encapsulation', action='store_true', help='TCP/UDP: 6-byte header, no CRC')
    ap.add_argument('--instance', type=int, default=None, help='BACnet device instance (default 1000 + addr)')
    ap.add_argument('--firmware', default='1.0')
    ap.add_argument('--model', default='Controller stand-in')
    ap.add_argument('--software', default='1.0')
    ap.add_argument('--description', default='Stand-in controller device for tests')
    ap.add_argument('--registers', type=int, default=300, help='number of holding registers')
    ap.add_argument('--silent', action='append', default=[], help='HEX[:COUNT]: frames (after the address) left unanswered')
    a = ap.parse_args()
    a.out = a.out or tempfile.mkdtemp(prefix='device-')
    os.makedirs(a.out, exist_ok=True)
    dev = Device(a)
    encap = not a.no_encapsulation
    port = a.port or (47808 if a.link == 'bacnet' else 502)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    where = '%s:%d' % (a.host, port)

    if a.link == 'serial':
        master, slave = os.openpty()
        tty.setraw(slave)
        attrs = termios.tcgetattr(slave)
        attrs[4] = attrs[5] = getattr(termios, 'B%d' % a.speed, attrs[5])
        termios.tcsetattr(slave, termios.TCSANOW, attrs)
        if os.path.islink(a.path):
            os.unlink(a.path)
        os.symlink(os.ttyname(slave), a.path)
        # slave stays open here: the terminal and its settings remain while the program comes and goes
        log('ready serial %s -> %s at %d baud, address %d, out %s' % (a.path, os.ttyname(slave), a.speed, a.addr, a.out))
        try:
            serve(dev, master, True, slave)
        finally:
            os.unlink(a.path)
    elif a.link == 'tcp-listen':
        ls = socket.socket()
        ls.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        ls.bind((a.host, port))
        ls.listen(1)
        log('ready tcp-listen %s, address %d, out %s' % (where, a.addr, a.out))
        while True:
            s, peer = ls.accept()
            log('connection from %s:%d' % peer)
            with s:
                serve(dev, s.fileno(), encap)
            log('connection closed')
    elif a.link == 'tcp-connect':
        log('ready tcp-connect %s, address %d, out %s' % (where, a.addr, a.out))
        while True:
            s = socket.socket()
            try:
                s.connect((a.host, port))
            except OSError:
                s.close()
                time.sleep(0.2)
                continue
            log('connected to %s' % where)
            with s:
                serve(dev, s.fileno(), encap)
            log('connection closed')
    else:
        s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        s.bind((a.host, port))
        log('ready %s %s, address %d%s, out %s' % (a.link, where, a.addr,
            ', instance %d' % dev.instance if a.link == 'bacnet' else '', a.out))
        while True:
            p, peer = s.recvfrom(4096)
            try:
                ans = dev.bacnet(p) if a.link == 'bacnet' else dev.on_frame(p, encap)
            except (IndexError, struct.error):
                log('malformed packet: ' + short(p))
                ans = None
            if ans:
                s.sendto(ans, peer)

if __name__ == '__main__':
    main()
