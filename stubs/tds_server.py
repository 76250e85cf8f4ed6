#!/usr/bin/env python3
"""Stand-in for SQL Server / MSDE: a small TDS 7.4 server on 127.0.0.1 that keeps a catalog of databases
(master, then each attached name with its MDF and LDF paths) for as long as it runs, and does the real work
for the statements that AttachDB and AOS Database Configuration send; anything else is refused.
Settings (environment): TDS_PORT (1433), TDS_INSTANCES (named instances answered by SSRP on UDP 1434,
';' between them), TDS_LOGINS (SQL Server logins as user:password, ';' between them). Windows authentication
is accepted when the login carries an SSPI token (the Kerberos KDC that stubs/start.sh sets up issues it)."""
import os, re, socket, socketserver, struct, threading

PORT = int(os.environ.get('TDS_PORT', '1433'))
INSTANCES = [n.upper() for n in os.environ.get('TDS_INSTANCES', 'AOS').split(';') if n]
LOGINS = dict(l.split(':', 1) for l in os.environ.get('TDS_LOGINS', 'sa:sa').split(';') if l)
COLLATION = bytes.fromhex('0904d00034')
catalog = {'master': ('', '')}
lock = threading.Lock()


class SqlError(Exception):
	def __init__(self, number, message, severity=16):
		Exception.__init__(self, message)
		self.number, self.severity = number, severity


def text(s):
	return s.encode('utf-16-le')


def bvarchar(s):
	return bytes([len(s)]) + text(s)


def token(kind, body):
	return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, count=0):
	return struct.pack('<BHHQ', 0xFD, status, 0xC1, count)


def error(e):
	body = struct.pack('<iBBH', e.number, 1, e.severity, len(str(e))) + text(str(e)) + bvarchar('LOCALHOST') + b'\0' + struct.pack('<i', 1)
	return token(0xAA, body) + done(2)


def table(columns, rows):
	"""A result set: columns as (name, 'int' or 'str'), then its rows."""
	out = b'\x81' + struct.pack('<H', len(columns))
	for name, kind in columns:
		out += struct.pack('<IH', 0, 1) + (b'\x26\x04' if kind == 'int' else b'\xe7\x00\x02' + COLLATION) + bvarchar(name)
	for row in rows:
		out += b'\xd1'
		for (name, kind), value in zip(columns, row):
			if kind == 'int':
				out += b'\0' if value is None else b'\x04' + struct.pack('<i', value)
			else:
				out += b'\xff\xff' if value is None else struct.pack('<H', 2 * len(value)) + text(value)
	return out + done(0x10, len(rows))


def find(name):
	return next((n for n in catalog if n.lower() == (name or '').lower()), None)


def execute(sql, params):
	"""Runs one statement with its parameters (names in lower case); returns the result tokens."""
	value = lambda arg: params.get(arg.lower(), arg.strip("'")) if arg.startswith('@') else arg.strip("'")
	select = re.fullmatch(r'\s*select\s+(\*|name|dbid|filename)\s+from\s+sysdatabases\s+where\s+(name|dbid|filename)\s*=\s*(@\w+)\s*', sql, re.I)
	if select:
		columns, names = [('name', 'str'), ('dbid', 'int'), ('filename', 'str')], ['name', 'dbid', 'filename']
		key = names.index(select[2].lower())
		shown = range(3) if select[1] == '*' else [names.index(select[1].lower())]
		rows = [(n, i + 1, f[0]) for i, (n, f) in enumerate(catalog.items())]
		rows = [[r[c] for c in shown] for r in rows if str(r[key]).lower() == str(value(select[3])).lower()]
		return table([columns[c] for c in shown], rows)
	call = re.fullmatch(r'\s*exec\s+(\w+)\s*(.*?)\s*', sql, re.I | re.S)
	if not call:
		raise SqlError(102, "Incorrect syntax near '%s'." % sql.strip()[:30])
	procedure, args = call[1].lower(), [value(a.strip()) for a in call[2].split(',') if a.strip()]
	if procedure == 'sp_databases':
		size = lambda files: sum(os.path.getsize(f) for f in files if os.path.isfile(f)) // 1024
		return table([('DATABASE_NAME', 'str'), ('DATABASE_SIZE', 'int'), ('REMARKS', 'str')], [(n, size(f), None) for n, f in catalog.items()])
	if procedure == 'sp_attach_db' and len(args) >= 2:
		if find(args[0]):
			raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % args[0])
		for f in args[1:]:
			if not os.path.isfile(f):
				raise SqlError(5120, 'Unable to open the physical file "%s". Operating system error 2: "2(The system cannot find the file specified.)".' % f)
			if any(f.lower() in (m.lower(), l.lower()) for m, l in catalog.values()):
				raise SqlError(5120, 'Unable to open the physical file "%s". Operating system error 32: "32(The process cannot access the file because it is being used by another process.)".' % f)
		catalog[args[0]] = (args[1], args[2] if len(args) > 2 else '')
		return done()
	if procedure == 'sp_detach_db' and len(args) >= 1:
		if not find(args[0]):
			raise SqlError(15010, "The database '%s' does not exist. Supply a valid database name." % args[0])
		if find(args[0]) == 'master':
			raise SqlError(3708, 'Cannot detach the master database because it is a system database.')
		del catalog[find(args[0])]
		return done()
	raise SqlError(2812, "Could not find stored procedure '%s'." % call[1])


def rpc(data):
	"""sp_executesql: the statement, the parameter declarations, then the values."""
	p = struct.unpack_from('<I', data)[0]
	length = struct.unpack_from('<H', data, p)[0]
	if length == 0xFFFF:
		procedure, p = struct.unpack_from('<H', data, p + 2)[0], p + 6
	else:
		procedure, p = data[p + 2:p + 2 + 2 * length].decode('utf-16-le').lower(), p + 4 + 2 * length
	if procedure not in (10, 'sp_executesql'):
		raise SqlError(2812, 'Only sp_executesql is served.')
	values = []
	while p < len(data):
		name = data[p + 1:p + 1 + 2 * data[p]].decode('utf-16-le').lower()
		p += 2 + 2 * data[p]
		if data[p] != 0xE7 or data[p + 1:p + 3] == b'\xff\xff':
			raise SqlError(8016, 'Parameter %s: only nvarchar up to 4000 characters is served.' % name)
		size = struct.unpack_from('<H', data, p + 8)[0]
		values.append((name, None if size == 0xFFFF else data[p + 10:p + 10 + size].decode('utf-16-le')))
		p += 10 + size % 0xFFFF
	return execute(values[0][1], dict(values[2:]))


def login(data):
	field = lambda at: data[struct.unpack_from('<H', data, at)[0]:][:2 * struct.unpack_from('<H', data, at + 2)[0]]
	user, database = field(40).decode('utf-16-le'), field(68).decode('utf-16-le') or 'master'
	password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 15) << 4) for b in field(44)).decode('utf-16-le')
	if struct.unpack_from('<H', data, 80)[0] == 0 and LOGINS.get(user) != password:
		raise SqlError(18456, "Login failed for user '%s'." % user, 14)
	if not find(database):
		raise SqlError(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11)
	database = find(database)
	loginack = b'\x01' + bytes.fromhex('74000004') + bvarchar('Microsoft SQL Server') + bytes([8, 0, 0, 194])
	return token(0xE3, b'\x01' + bvarchar(database) + b'\0') + token(0xE3, b'\x07\x05' + COLLATION + b'\0') + token(0xAD, loginack) + done()


class Connection(socketserver.BaseRequestHandler):
	def receive(self, size):
		data = b''
		while len(data) < size:
			chunk = self.request.recv(size - len(data))
			if not chunk:
				raise EOFError
			data += chunk
		return data

	def send(self, payload):
		chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)]
		for i, chunk in enumerate(chunks):
			self.request.sendall(struct.pack('>BBHHBB', 4, i == len(chunks) - 1, len(chunk) + 8, 0, i + 1, 0) + chunk)

	def handle(self):
		try:
			while True:
				kind, status, data = 0, 0, b''
				while not status & 1:
					kind, status, length = struct.unpack('>BBH', self.receive(8)[:4])
					data += self.receive(length - 8)
				try:
					with lock:
						if kind == 0x12:
							options = [(0, bytes([8, 0, 0, 194, 0, 0])), (1, b'\x02'), (2, b'\0'), (4, b'\0')]
							header, body = b'', b''
							for option, value in options:
								header += struct.pack('>BHH', option, 5 * len(options) + 1 + len(body), len(value))
								body += value
							self.send(header + b'\xff' + body)
							continue
						elif kind == 0x10:
							reply = login(data)
						elif kind == 0x01:
							reply = execute(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
						elif kind == 0x03:
							reply = rpc(data)
						else:
							raise SqlError(40000, 'Request type %d is not served.' % kind)
				except SqlError as e:
					reply = error(e)
				self.send(reply)
		except (EOFError, ConnectionError):
			pass


def browser():
	"""SSRP on UDP 1434: answers a client's request (0x04, instance name, 0) for each instance of the setting."""
	udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
	udp.bind(('127.0.0.1', 1434))
	while True:
		request, client = udp.recvfrom(1024)
		name = request[1:].rstrip(b'\0').decode('ascii', 'replace').upper()
		if request[:1] == b'\x04' and name in INSTANCES:
			answer = ('ServerName;%s;InstanceName;%s;IsClustered;No;Version;8.00.194;tcp;%d;;' % (socket.gethostname(), name, PORT)).encode('ascii')
			udp.sendto(b'\x05' + struct.pack('<H', len(answer)) + answer, client)


if __name__ == '__main__':
	threading.Thread(target=browser, daemon=True).start()
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	socketserver.ThreadingTCPServer(('127.0.0.1', PORT), Connection).serve_forever()
