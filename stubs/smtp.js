// Stand-in for the mail server, on npm's smtp-server: STARTTLS with the certificate that run.sh
// makes from its local CA, AUTH accepted for the sender that MAIL_Parameters names, recipients
// only on localhost. Each accepted message is written whole, attachments included, to the outbox
// folder as an .eml file.
const { SMTPServer } = require('smtp-server');
const fs = require('fs');
const path = require('path');

const sender = process.env.SMTP_SENDER || 'soexec@localhost';
const outbox = process.env.SMTP_OUTBOX || 'mail-outbox';
let count = 0;
fs.mkdirSync(outbox, { recursive: true });

new SMTPServer({
  key: fs.readFileSync(process.env.SMTP_KEY),
  cert: fs.readFileSync(process.env.SMTP_CERT),
  ciphers: 'DEFAULT:@SECLEVEL=0',
  authMethods: ['PLAIN', 'LOGIN'],
  onAuth(auth, session, callback) {
    if (auth.username === sender && auth.password) return callback(null, { user: auth.username });
    callback(new Error('Invalid username or password'));
  },
  onRcptTo(address, session, callback) {
    if (!/@localhost$/i.test(address.address)) return callback(new Error('Recipient ' + address.address + ' refused: no such local mailbox'));
    callback();
  },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', chunk => chunks.push(chunk));
    stream.on('end', () => {
      fs.writeFileSync(path.join(outbox, Date.now() + '-' + (++count) + '.eml'), Buffer.concat(chunks));
      callback();
    });
  }
}).listen(Number(process.env.SMTP_PORT || 2525), 'localhost');
