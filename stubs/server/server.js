// Stand-in for the tracker's server (see README, "Stand-ins"). One process on 127.0.0.1 serves the
// HTTP API under /api/, the dashboard handshake at /auth, Socket.IO at the app's socket path, and
// control endpoints under /stub/ that stand in for the web dashboard's admin side. Data is seeded
// from seed.json and kept in memory. Settings: STUB_PORT (default 5080), STUB_TOKEN_TTL_S (access
// token lifetime, default 3600), STUB_DATE_OFFSET_S (shifts the server's clock and Date header).
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const { Server } = require('socket.io');

const PORT = Number(process.env.STUB_PORT || 5080);
const TOKEN_TTL_S = Number(process.env.STUB_TOKEN_TTL_S || 3600);
const DATE_OFFSET_S = Number(process.env.STUB_DATE_OFFSET_S || 0);
const SOCKET_PATH = '/timo-socket/socket.io'; // AppConfig.SocketPath of the production build
const CHALLENGE_TTL_S = 300;
const FUTURE_LIMIT_MS = 120 * 1000;

const seed = JSON.parse(fs.readFileSync(path.join(__dirname, 'seed.json'), 'utf8'));
const settings = { ...seed.settings };
const { users, projects, sections, tasks } = seed;
for (const t of tasks) t.total_work_time = 0;

const challenges = new Map(); // challenge id -> { nonce, expiresAt }
const tokens = new Map(); // access token -> { session, expiresAt }
const refreshes = new Map(); // refresh token -> session
const sessionList = [];
const seenChunks = new Set();
const dayTotals = {}; // "user:day" -> { seconds, projects: {id: s}, tasks: {id: s} }
const state = { logins: [], tracks: [], idle_reports: [], error_reports: [], socket_events: [], runs: [] };

const now = () => Date.now() + DATE_OFFSET_S * 1000;
const randomToken = () => crypto.randomBytes(24).toString('base64url');
const dayKey = (ms) => new Intl.DateTimeFormat('en-CA', { timeZone: settings.timezone || 'UTC' }).format(new Date(ms));
const isMember = (project, user) => !!project && project.members.includes(user.id);

function send(res, status, body, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type, Date: new Date(now()).toUTCString() });
  res.end(type === 'application/json' ? JSON.stringify(body) : body);
}
const ok = (res, data) => send(res, 200, { status: 'success', remark: '', data: data ?? null, message: null });
const fail = (res, status, remark, text) =>
  send(res, status, { status: 'error', remark, data: null, message: { error: [text] } });

function publicUser(u) {
  return { id: u.id, fullname: u.fullname, email: u.email, idle_time: u.idle_time ?? null,
    screenshot_time: u.screenshot_time ?? null, screenshot_blur: u.screenshot_blur ?? null };
}

function issueTokens(session) {
  const access = randomToken();
  tokens.set(access, { session, expiresAt: now() + TOKEN_TTL_S * 1000 });
  session.refresh = randomToken();
  refreshes.set(session.refresh, session);
  return { access_token: access, refresh_token: session.refresh, expires_at: tokens.get(access).expiresAt,
    user: publicUser(session.user) };
}

// An ended session (logout) reads as missing; a revoked one answers with its revoke remark.
function lookup(token) {
  const entry = token && tokens.get(token);
  if (!entry || entry.session.ended) return { remark: 'session_missing', text: 'No session for this token.' };
  if (entry.session.revoked) return { remark: entry.session.revoked, text: entry.session.revokeText };
  if (now() >= entry.expiresAt) return { remark: 'unauthenticated', text: 'The access token has expired.' };
  return { session: entry.session };
}

// The device proof: base64url Ed25519 signature of "{challenge_id}.{nonce}.{METHOD}.{path}".
function proofValid(req, session, urlPath) {
  const h = req.headers;
  const challenge = challenges.get(h['x-challenge-id'] || '');
  if (!challenge || now() > challenge.expiresAt) return false;
  if (h['x-device-id'] !== session.deviceId || h['x-key-id'] !== session.keyId) return false;
  const message = `${h['x-challenge-id']}.${challenge.nonce}.${req.method}.${urlPath}`;
  try {
    return crypto.verify(null, Buffer.from(message), session.publicKey, Buffer.from(h['x-device-proof'] || '', 'base64url'));
  } catch {
    return false;
  }
}

function totalsFor(userId, day) {
  return (dayTotals[`${userId}:${day}`] ??= { seconds: 0, projects: {}, tasks: {} });
}

function storeChunk(user, t) {
  const start = Date.parse(t.started_at);
  const end = Date.parse(t.ended_at);
  const project = projects.find((p) => p.id === t.project_id);
  if (!isMember(project, user) || isNaN(start) || isNaN(end) || end < start) return { status: 'failed', reason: 'invalid' };
  if (t.task_id != null && !tasks.some((k) => k.id === t.task_id && k.project_id === project.id))
    return { status: 'failed', reason: 'invalid' };
  if (end > now() + FUTURE_LIMIT_MS) return { status: 'failed', reason: 'future_timestamp' };
  const key = [user.id, t.project_id, t.task_id ?? '', t.started_at, t.ended_at].join('|');
  if (seenChunks.has(key)) return { status: 'ignored', reason: 'duplicate' };
  seenChunks.add(key);
  const seconds = Math.max(0, Math.round(t.time_in_seconds || 0));
  const totals = totalsFor(user.id, dayKey(end));
  totals.seconds += seconds;
  totals.projects[project.id] = (totals.projects[project.id] || 0) + seconds;
  if (t.task_id != null) {
    totals.tasks[t.task_id] = (totals.tasks[t.task_id] || 0) + seconds;
    tasks.find((k) => k.id === t.task_id).total_work_time += seconds;
  }
  return { status: 'stored', reason: null };
}

function taskView(t) {
  return { id: t.id, project_id: t.project_id, section_id: t.section_id, title: t.title, created_at: t.created_at,
    last_started_at: t.last_started_at, total_work_time: t.total_work_time, archived_at: null, completed_at: null,
    my_completed_at: null };
}

// Routes of signed-in calls: [method, pattern, handler(req, res, body, user, match)].
const signedIn = [
  ['POST', /^\/api\/logout$/, (req, res, body, user, m, session) => {
    session.ended = true;
    ok(res, null);
  }],
  ['GET', /^\/api\/settings$/, (req, res, body, user) => ok(res, { ...settings, user: publicUser(user) })],
  ['GET', /^\/api\/projects$/, (req, res, body, user) => {
    const totals = totalsFor(user.id, dayKey(now()));
    ok(res, {
      projects: projects.filter((p) => isMember(p, user)).map((p) => ({ id: p.id, title: p.title,
        recent_activity_at: p.recent_activity_at, today_time: totals.projects[p.id] || 0 })),
      today_times: totals.seconds,
    });
  }],
  ['GET', /^\/api\/projects\/(\d+)\/tasks$/, (req, res, body, user, m) => {
    const project = projects.find((p) => p.id === Number(m[1]));
    if (!isMember(project, user)) return fail(res, 403, 'forbidden', 'You are not a member of this project.');
    const list = tasks.filter((t) => t.project_id === project.id);
    ok(res, {
      tasks: list.map(taskView),
      sections: sections.filter((s) => s.project_id === project.id).map((s) => ({ id: s.id, name: s.name,
        tasks_count: list.filter((t) => t.section_id === s.id).length })),
      can_manage_tasks: false,
    });
  }],
  ['POST', /^\/api\/projects\/run\/(\d+)$/, (req, res, body, user, m) => {
    const project = projects.find((p) => p.id === Number(m[1]));
    if (!isMember(project, user)) return fail(res, 403, 'forbidden', 'You are not a member of this project.');
    const task = body.task_id == null ? null : tasks.find((t) => t.id === body.task_id && t.project_id === project.id);
    if (body.task_id != null && !task) return fail(res, 404, 'task_not_found', 'This task does not exist.');
    const at = new Date(now()).toISOString();
    project.recent_activity_at = at;
    if (task) task.last_started_at = at;
    state.runs.push({ user_id: user.id, project_id: project.id, task_id: task ? task.id : null, at });
    ok(res, { task: task ? taskView(task) : null });
  }],
  ['POST', /^\/api\/track$/, (req, res, body, user) => {
    const items = (Array.isArray(body.tracks) ? body.tracks : []).map((t) => {
      const verdict = storeChunk(user, t);
      state.tracks.push({ user_id: user.id, ...verdict, ...t }); // every chunk received, with its verdict
      return verdict;
    });
    const count = (s) => items.filter((i) => i.status === s).length;
    ok(res, { processed: items.length, stored: count('stored'), ignored: count('ignored'), failed: count('failed'),
      todaysTime: totalsFor(user.id, dayKey(now())).seconds, resetNow: false, items });
  }],
  ['POST', /^\/api\/idle$/, (req, res, body, user) => {
    state.idle_reports.push({ user_id: user.id, ...body });
    ok(res, null);
  }],
];

function login(res, body) {
  const user = users.find((u) => u.email.toLowerCase() === String(body.email || '').toLowerCase());
  if (!user || user.password !== body.password)
    return fail(res, 422, 'invalid_credentials', 'These credentials do not match our records.');
  let publicKey;
  try {
    const raw = Buffer.from(String(body.public_key || ''), 'base64url');
    if (crypto.createHash('sha256').update(raw).digest('hex') !== body.key_id || !body.device_id) throw new Error();
    publicKey = crypto.createPublicKey({ key: { kty: 'OKP', crv: 'Ed25519', x: body.public_key }, format: 'jwk' });
  } catch {
    return fail(res, 422, 'device_key_invalid', 'The device key is missing or does not match its id.');
  }
  const session = { user, deviceId: body.device_id, keyId: body.key_id, publicKey, revoked: null, ended: false };
  sessionList.push(session);
  state.logins.push({ user_id: user.id, device_id: body.device_id, platformInfo: body.platformInfo,
    is_tracker_app: body.is_tracker_app });
  ok(res, issueTokens(session));
}

function refresh(res, body) {
  const session = refreshes.get(body.refresh_token || '');
  if (!session || session.ended) return fail(res, 401, 'session_missing', 'The refresh token is not valid.');
  if (session.revoked) return fail(res, 401, session.revoked, session.revokeText);
  refreshes.delete(session.refresh); // rotated: the old refresh token is spent
  ok(res, issueTokens(session));
}

// GET /auth?request=R undoes AuthService.GetDashboardUrl: R reversed is base64url of "console:" + token.
function dashboard(res, url) {
  const raw = Buffer.from([...(url.searchParams.get('request') || '')].reverse().join(''), 'base64url').toString();
  const found = raw.startsWith('console:') ? lookup(raw.slice('console:'.length)) : {};
  if (!found.session) return send(res, 401, 'Not signed in.', 'text/plain');
  send(res, 200, found.session.user.fullname, 'text/plain');
}

function control(req, res, url, body) {
  const route = `${req.method} ${url.pathname}`;
  if (route === 'GET /stub/state') {
    return ok(res, { ...state, settings, day_totals: dayTotals,
      sessions: sessionList.map((s) => ({ user_id: s.user.id, device_id: s.deviceId, revoked: s.revoked, ended: s.ended })) });
  }
  if (route === 'POST /stub/emit') {
    io.to(`user:${body.user_id}`).emit('system:event', body.event);
    return ok(res, { sockets: io.sockets.adapter.rooms.get(`user:${body.user_id}`)?.size || 0 });
  }
  if (route === 'POST /stub/revoke') {
    const ended = sessionList.filter((s) => s.user.id === body.user_id && !s.ended && !s.revoked);
    for (const s of ended) {
      s.revoked = body.remark || 'session_revoked';
      s.revokeText = body.message || 'Your session was ended by an administrator.';
    }
    return ok(res, { revoked: ended.length });
  }
  if (route === 'POST /stub/settings') {
    Object.assign(settings, body);
    return ok(res, settings);
  }
  fail(res, 404, 'not_found', 'No such control endpoint.');
}

function route(req, res, body) {
  const url = new URL(req.url, 'http://localhost');
  const p = url.pathname;
  if (req.method === 'GET' && p === '/auth') return dashboard(res, url);
  if (p.startsWith('/stub/')) return control(req, res, url, body);
  if (req.method === 'POST' && p === '/api/auth/challenge') {
    const id = crypto.randomUUID();
    const serverTs = now();
    challenges.set(id, { nonce: randomToken(), expiresAt: serverTs + CHALLENGE_TTL_S * 1000 });
    return ok(res, { challenge_id: id, nonce: challenges.get(id).nonce, expires_in: CHALLENGE_TTL_S, server_ts: serverTs });
  }
  if (req.method === 'POST' && p === '/api/login') return login(res, body);
  if (req.method === 'POST' && p === '/api/refresh') return refresh(res, body);
  if (req.method === 'POST' && p === '/api/client-errors') {
    state.error_reports.push(body);
    return ok(res, null);
  }
  for (const [method, pattern, handler] of signedIn) {
    const m = pattern.exec(p);
    if (!m || method !== req.method) continue;
    const found = lookup(/^Bearer (.+)$/.exec(req.headers.authorization || '')?.[1]);
    if (!found.session) return fail(res, 401, found.remark, found.text);
    if (!proofValid(req, found.session, p)) return fail(res, 401, 'proof_invalid', 'The device proof is not valid.');
    return handler(req, res, body, found.session.user, m, found.session);
  }
  fail(res, 404, 'not_found', 'No such endpoint.');
}

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => {
    let body = {};
    try {
      const text = Buffer.concat(chunks).toString();
      if (text) body = JSON.parse(text);
    } catch {
      return fail(res, 400, 'bad_json', 'The request body is not JSON.');
    }
    try {
      route(req, res, body ?? {});
    } catch (err) {
      console.error(err);
      fail(res, 500, 'server_error', 'The server failed.');
    }
  });
});

const io = new Server(server, { path: SOCKET_PATH });
io.use((socket, next) => {
  const found = lookup(socket.handshake.auth && socket.handshake.auth.token);
  if (!found.session) return next(new Error(found.remark));
  socket.data.userId = found.session.user.id;
  next();
});
io.on('connection', (socket) => {
  const userId = socket.data.userId;
  socket.join(`user:${userId}`);
  const record = (event) => (payload) =>
    state.socket_events.push({ user_id: userId, event, payload: payload ?? null, at: new Date(now()).toISOString() });
  socket.on('tracker:play', record('tracker:play'));
  socket.on('tracker:pause', record('tracker:pause'));
});

server.listen(PORT, '127.0.0.1', () => console.log(`[stub] listening on http://127.0.0.1:${PORT}`));
