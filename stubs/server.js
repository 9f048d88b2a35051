// Stand-in for the signaling service and the room's host: wss on 127.0.0.1:443; punches the viewer's 127.x
// candidates only, streams ffmpeg's testsrc and a tone over the UDP link, prints the input and stats it gets.
const fs = require('fs'), crypto = require('crypto'), udp = require('dgram').createSocket('udp4');
const { spawn } = require('child_process'), { WebSocketServer } = require('ws');
let key, peer, h264, procs = [];
const tag = b => crypto.createHmac('sha256', key).update(b).digest().subarray(0, 8);
const send = (kind, payload, to = peer) => { const b = Buffer.concat([Buffer.from([kind]), payload]); to && udp.send(Buffer.concat([b, tag(b)]), to.port, to.address); };

udp.on('message', (m, from) => {
  const b = m.subarray(0, -8), p = b.subarray(1);
  if (m.length < 9 || !tag(b).equals(m.subarray(-8))) return console.log('bad tag');
  if (b[0] == 1 && !p.length) send(1, Buffer.alloc(1), from);
  if (b[0] == 1 && !peer) { peer = from; console.log('connected'); stream(); }
  if (b[0] == 5) console.log('input', [, 'move', 'down', 'up', 'wheel', 'keydown', 'keyup'][p[0]], p.readUInt16BE(1), p.readUInt16BE(3), p.readInt16BE(5));
  if (b[0] == 6) console.log('stats fps', p.readUInt16BE(0), 'loss', p[2]);
});

// ffmpeg's output as datagrams: each chunk behind head, or each JPEG up to its end marker FFD9
function ffmpeg(kind, head, ...args) {
  const f = spawn('ffmpeg', ['-v', 'error', '-re', '-f', 'lavfi', '-i', ...args, '-'], { stdio: ['ignore', 'pipe', 'inherit'] });
  let acc = Buffer.alloc(0), e;
  procs.push(f);
  f.stdout.on('data', d => {
    if (head) return send(kind, Buffer.concat([head, d]));
    for (acc = Buffer.concat([acc, d]); (e = acc.indexOf('\xff\xd9', 'latin1')) >= 0; acc = acc.subarray(e + 2)) send(kind, acc.subarray(0, e + 2));
  });
}

function stream() {
  ffmpeg(3, Buffer.alloc(0), 'sine=f=440:r=48000', '-ac', '2', '-f', 's16le');
  // H.264: width and height (320x240), big-endian 16-bit, then Annex-B
  if (h264) ffmpeg(4, Buffer.from([1, 64, 0, 240]), 'testsrc=s=320x240:r=15', '-tune', 'zerolatency', '-f', 'h264');
  else ffmpeg(2, null, 'testsrc=s=320x240:r=15', '-f', 'mjpeg');
}

const srv = require('https').createServer({ cert: fs.readFileSync(__dirname + '/cert.pem'), key: fs.readFileSync(__dirname + '/key.pem') });
new WebSocketServer({ server: srv }).on('connection', (ws, req) => {
  const q = new URL(req.url, 'wss://localhost').searchParams;
  procs.forEach(p => p.kill()); procs = []; peer = null;
  key = crypto.createHash('sha256').update(process.argv[2] || q.get('room')).digest();
  console.log('joined', q.get('room'));
  ws.send('{"type":"peer-joined"}');
  ws.on('message', t => {
    const m = JSON.parse(t), mine = m.cands.filter(c => c.startsWith('127.')).map(c => c.split(':'));
    console.log('endpoint', m.cands, 'h264', h264 = m.h264);
    ws.send(JSON.stringify({ type: 'endpoint', cands: ['127.0.0.1:' + udp.address().port], h264: true }));
    for (let n = 1; n <= 50; n++) setTimeout(() => peer || mine.forEach(([a, p]) => send(1, Buffer.alloc(0), { address: a, port: +p })), n * 200);
  });
});
udp.bind(0, '127.0.0.1', () => srv.listen(443, '127.0.0.1', () => console.log('listening')));
