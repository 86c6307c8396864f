// DegenTrade signing child. The first stdin line is the private key (hex); it answers
// {"ready":true,"address":"0x..."}, then signs each request line [action, nonce] with an
// Ethereum personal-message signature (EIP-191) of JSON.stringify([action, nonce]).
'use strict';
const readline = require('readline');
const { Wallet, Signature } = require('ethers');

let wallet = null;
const rl = readline.createInterface({ input: process.stdin, terminal: false });
const reply = (o) => process.stdout.write(JSON.stringify(o) + '\n');

rl.on('line', (line) => {
  if (!wallet) {
    try {
      wallet = new Wallet(line.trim());
    } catch (e) {
      reply({ ready: false, error: 'bad key: ' + e.message });
      process.exit(1);
    }
    reply({ ready: true, address: wallet.address });
    return;
  }
  let req;
  try { req = JSON.parse(line); } catch (e) { req = null; }
  if (!Array.isArray(req) || req.length !== 2) {
    reply({ error: 'request must be a JSON array [action, nonce]' });
    return;
  }
  try {
    const sig = Signature.from(wallet.signMessageSync(JSON.stringify(req)));
    reply({ signature: sig.serialized, r: sig.r, s: sig.s, v: sig.v });
  } catch (e) {
    reply({ error: 'sign failed: ' + e.message });
  }
});
rl.on('close', () => process.exit(0));
