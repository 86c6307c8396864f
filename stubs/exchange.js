// Stand-in for the exchange's HTTP API, for trying and testing the /proxy route.
// Listens on 127.0.0.1, port from the first argument (default 8950).
// POST /exchange {action, nonce, signature}: recovers the signer from the signature over
// JSON.stringify([action, nonce]) and answers {"status":"ok","signer":"0x..."}, or
// {"status":"err","response":"..."} when the signature is missing or bad.
// POST /info: answers {"status":"ok","request":<the body>}.
'use strict';
const http = require('http');
const { verifyMessage } = require('ethers');

const port = Number(process.argv[2] || 8950);

function answer(res, status, obj) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(obj));
}

http.createServer((req, res) => {
  let text = '';
  req.on('data', (c) => { text += c; });
  req.on('end', () => {
    let body;
    try { body = JSON.parse(text || 'null'); } catch (e) { return answer(res, 400, { status: 'err', response: 'body is not JSON' }); }
    if (req.method === 'POST' && req.url === '/info') return answer(res, 200, { status: 'ok', request: body });
    if (req.method === 'POST' && req.url === '/exchange') {
      if (!body || typeof body.signature !== 'string') return answer(res, 200, { status: 'err', response: 'missing signature' });
      try {
        const signer = verifyMessage(JSON.stringify([body.action, body.nonce]), body.signature);
        return answer(res, 200, { status: 'ok', signer });
      } catch (e) {
        return answer(res, 200, { status: 'err', response: 'bad signature: ' + e.message });
      }
    }
    answer(res, 404, { status: 'err', response: 'no such endpoint' });
  });
}).listen(port, '127.0.0.1', () => console.log('exchange stand-in on http://127.0.0.1:' + port));
