// Stand-in for the two outside services SendSmtpMail talks to, for tries and tests on this machine:
// the mail server (SMTP with STARTTLS on 127.0.0.1:2587, through smtp-server) and the Microsoft
// identity platform (reached through an HTTP proxy on 127.0.0.1:3128 that serves
// login.microsoftonline.com itself and connects nowhere).
const fs = require('fs');
const path = require('path');
const http = require('http');
const https = require('https');
const crypto = require('crypto');
const { execFileSync } = require('child_process');
const { SMTPServer } = require('smtp-server');

const USER = process.env.MAILHOST_USER || 'user@example.com';
const PASS = process.env.MAILHOST_PASS || 'secret';
const DOMAIN = USER.split('@')[1];
const run = path.join(__dirname, 'run');
const outbox = path.join(run, 'outbox');
const certFile = path.join(run, 'cert.pem');
const keyFile = path.join(run, 'key.pem');
fs.mkdirSync(outbox, { recursive: true });
if (!fs.existsSync(certFile)) {
    execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365', '-subj', '/CN=localhost',
        '-addext', 'subjectAltName=DNS:localhost,DNS:login.microsoftonline.com', '-keyout', keyFile, '-out', certFile], { stdio: 'ignore' });
}
const tls = { key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) };
const issuedTokens = new Map(); // access token -> user it was issued to

const smtp = new SMTPServer({
    ...tls,
    authMethods: ['PLAIN', 'LOGIN', 'XOAUTH2'],
    onAuth(auth, session, callback) {
        if (auth.method === 'XOAUTH2') {
            if (issuedTokens.get(auth.accessToken) !== auth.username) {
                return callback(null, { data: { status: '401', schemes: 'bearer' } });
            }
        } else if (auth.username !== USER || auth.password !== PASS) {
            return callback(new Error('Invalid username or password'));
        }
        callback(null, { user: { name: auth.username, method: auth.method } });
    },
    onRcptTo(address, session, callback) {
        if (address.address.split('@')[1] !== DOMAIN) {
            const err = new Error('Relaying denied: ' + address.address + ' is not in ' + DOMAIN);
            err.responseCode = 550;
            return callback(err);
        }
        callback();
    },
    onData(stream, session, callback) {
        const file = path.join(outbox, Date.now() + '-' + session.id + '-' + session.user.method + '.eml');
        stream.pipe(fs.createWriteStream(file)).on('finish', () => callback());
    },
});

function b64url(value) {
    return Buffer.from(JSON.stringify(value)).toString('base64url');
}

function send(res, status, body) {
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(body));
}

const login = https.createServer(tls, (req, res) => {
    const url = new URL(req.url, 'https://login.microsoftonline.com');
    const parts = url.pathname.split('/');
    let form = '';
    req.on('data', (chunk) => form += chunk);
    req.on('end', () => {
        if (url.pathname === '/common/discovery/instance') {
            return send(res, 200, {
                tenant_discovery_endpoint: 'https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration',
                'api-version': '1.1',
                metadata: [{ preferred_network: 'login.microsoftonline.com', preferred_cache: 'login.windows.net',
                    aliases: ['login.microsoftonline.com', 'login.windows.net'] }],
            });
        }
        if (parts[2] === 'userrealm') {
            return send(res, 200, { ver: '1.0', account_type: 'Managed', domain_name: DOMAIN });
        }
        if (req.method === 'POST' && url.pathname.endsWith('/oauth2/v2.0/token')) {
            const p = new URLSearchParams(form);
            if (p.get('grant_type') !== 'password' || p.get('username') !== USER || p.get('password') !== PASS) {
                return send(res, 400, { error: 'invalid_grant',
                    error_description: 'AADSTS50126: Error validating credentials due to invalid username or password.' });
            }
            const token = crypto.randomBytes(24).toString('hex');
            const oid = crypto.randomUUID();
            issuedTokens.set(token, USER);
            return send(res, 200, {
                token_type: 'Bearer', access_token: token, expires_in: 3600, scope: p.get('scope'),
                id_token: b64url({ alg: 'none', typ: 'JWT' }) + '.' + b64url({ aud: p.get('client_id'),
                    iss: 'https://login.microsoftonline.com/' + parts[1] + '/v2.0', preferred_username: USER,
                    oid, tid: parts[1], sub: oid, ver: '2.0' }) + '.',
                client_info: b64url({ uid: oid, utid: parts[1] }),
            });
        }
        send(res, 404, { error: 'not_found' });
    });
});

// The proxy answers every CONNECT itself and speaks HTTPS as login.microsoftonline.com on that socket.
const proxy = http.createServer((req, res) => res.writeHead(405).end());
proxy.on('connect', (req, socket, head) => {
    socket.write('HTTP/1.1 200 Connection Established\r\n\r\n');
    socket.unshift(head);
    login.emit('connection', socket);
});

smtp.listen(2587, '127.0.0.1', () => proxy.listen(3128, '127.0.0.1',
    () => console.log('mailhost ready: SMTP 127.0.0.1:2587, proxy 127.0.0.1:3128')));
