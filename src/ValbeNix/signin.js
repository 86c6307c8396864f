// The sign-in page: reads /signin/state and offers setup, sign-in or the signed-in settings.
// Passkeys belong to http://localhost:PORT; at 127.0.0.1 the passkey buttons lead there, and a
// one-use hand-off code brings the session back.
'use strict';
const $ = (id) => document.getElementById(id);
const atLocalhost = location.hostname === 'localhost';
const back = new URLSearchParams(location.search).get('back') === '1';

function b64uToBuf(s) {
  s = s.replace(/-/g, '+').replace(/_/g, '/');
  while (s.length % 4) s += '=';
  return Uint8Array.from(atob(s), (c) => c.charCodeAt(0));
}
function bufToB64u(b) {
  let s = '';
  for (const x of new Uint8Array(b)) s += String.fromCharCode(x);
  return btoa(s).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
}

async function post(path, body) {
  const r = await fetch(path, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body || {}) });
  const d = await r.json().catch(() => ({ error: 'HTTP ' + r.status }));
  if (!r.ok || d.error) throw new Error(d.error || 'HTTP ' + r.status);
  return d;
}

function show(text) { $('msg').textContent = text || ''; }

async function act(fn) {
  show('');
  try { await fn(); } catch (e) { show(e.message); }
  await render();
}

async function render() {
  const st = await (await fetch('/signin/state')).json();
  for (const id of ['broken', 'setup', 'signin', 'signedIn', 'methods', 'removePassRow', 'offRow']) $(id).hidden = true;
  if (st.broken) { $('broken').hidden = false; $('brokenText').textContent = st.message; return; }
  if (!st.on) { $('setup').hidden = false; $('methods').hidden = false; $('setLabel').textContent = 'Set a passphrase'; }
  else if (!st.signedIn) $('signin').hidden = false;
  else {
    $('signedIn').hidden = false; $('methods').hidden = false;
    $('setLabel').textContent = st.passphrase ? 'Change the passphrase' : 'Set a passphrase';
    $('removePassRow').hidden = !st.passphrase;
    $('offRow').hidden = false;
    const ul = $('keys');
    ul.textContent = '';
    for (const k of st.passkeys) {
      const li = document.createElement('li');
      li.textContent = k.name + ' ';
      const b = document.createElement('button');
      b.textContent = 'Remove';
      b.onclick = () => act(() => post('/signin/remove', { id: k.id }));
      li.appendChild(b);
      ul.appendChild(li);
    }
  }
  if ($('keyNameRow')) $('keyNameRow').hidden = !st.on;
}

// After a passkey sign-in reached from 127.0.0.1, carry the session back there.
async function handBack() {
  if (!back) return;
  const d = await post('/signin/handoff');
  location.href = 'http://127.0.0.1:' + location.port + '/signin#handoff=' + encodeURIComponent(d.code);
}

async function addPasskey() {
  const o = await post('/signin/register/begin');
  const cred = await navigator.credentials.create({ publicKey: {
    challenge: b64uToBuf(o.challenge), rp: o.rp,
    user: { id: b64uToBuf(o.user.id), name: o.user.name, displayName: o.user.displayName },
    pubKeyCredParams: o.pubKeyCredParams, timeout: o.timeout, attestation: o.attestation,
    authenticatorSelection: o.authenticatorSelection,
    excludeCredentials: o.excludeCredentials.map((c) => ({ type: c.type, id: b64uToBuf(c.id) })),
  } });
  await post('/signin/register/finish', {
    id: cred.id, name: $('keyName').value,
    clientDataJSON: bufToB64u(cred.response.clientDataJSON),
    attestationObject: bufToB64u(cred.response.attestationObject),
  });
  $('keyName').value = '';
}

async function passkeySignIn() {
  const o = await post('/signin/passkey/begin');
  const cred = await navigator.credentials.get({ publicKey: {
    challenge: b64uToBuf(o.challenge), rpId: o.rpId, timeout: o.timeout, userVerification: o.userVerification,
    allowCredentials: o.allowCredentials.map((c) => ({ type: c.type, id: b64uToBuf(c.id) })),
  } });
  await post('/signin/passkey/finish', {
    id: cred.id,
    clientDataJSON: bufToB64u(cred.response.clientDataJSON),
    authenticatorData: bufToB64u(cred.response.authenticatorData),
    signature: bufToB64u(cred.response.signature),
  });
  await handBack();
}

$('passForm').onsubmit = (e) => { e.preventDefault(); act(() => post('/signin/passphrase', { passphrase: $('pass').value })); };
$('setForm').onsubmit = (e) => { e.preventDefault(); act(() => post('/signin/passphrase/set', { passphrase: $('newPass').value })); };
$('removePass').onclick = () => act(() => post('/signin/remove', { passphrase: true }));
$('off').onclick = () => { if (confirm('Turn sign-in off? Trading is refused until a sign-in exists again.')) act(() => post('/signin/off')); };
if ($('addKey')) $('addKey').onclick = () => act(async () => { const setup = !(await (await fetch('/signin/state')).json()).on; await addPasskey(); if (setup) await handBack(); });
if ($('passkeyIn')) $('passkeyIn').onclick = () => act(passkeySignIn);

if (!atLocalhost) {
  for (const p of document.querySelectorAll('.passkey'))
    p.innerHTML = '<a href="http://localhost:' + location.port + '/signin?back=1">Use a passkey (opens localhost)</a>';
}
const m = /^#handoff=(.+)$/.exec(location.hash);
if (m) {
  history.replaceState(null, '', '/signin');
  act(() => post('/signin/handoff/redeem', { code: decodeURIComponent(m[1]) }));
} else render();
