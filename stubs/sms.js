// Stand-in for the SMS SOAP service (SMSService.ElbaridService), which can't be had here: SOAP 1.1
// templateSMS and broadcast as the program's proxy sends them, with the AuthHeader checked against
// this stand-in's own settings. Each accepted message is appended to the outbox file as one JSON
// line; the answer is "0#!#<message id>" for an accepted number and "1#!#invalid number" for a
// refused one, joined with "#!#" for a broadcast.
const http = require('http');
const fs = require('fs');

const settings = { username: 'soexec', password: 'sms-secret' };
const outbox = process.env.SMS_OUTBOX || 'sms-outbox.jsonl';
let nextId = 1;

function field(xml, name) {
  const match = xml.match(new RegExp('<(?:\\w+:)?' + name + '>([\\s\\S]*?)</(?:\\w+:)?' + name + '>'));
  return match ? match[1].replace(/&lt;/g, '<').replace(/&gt;/g, '>').replace(/&quot;/g, '"').replace(/&apos;/g, "'").replace(/&amp;/g, '&') : '';
}

function envelope(body) {
  return '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
    + body + '</soap:Body></soap:Envelope>';
}

function send(number, xml) {
  if (!/^\+?[0-9]{8,15}$/.test(number.trim())) return '1#!#invalid number';
  const id = Date.now() + '' + nextId++;
  fs.appendFileSync(outbox, JSON.stringify({ id, number: number.trim(), text: field(xml, 'message'), senderId: field(xml, 'senderId'),
    type: field(xml, 'sms_type_id'), unicodeMessage: field(xml, 'unicodeMessage') }) + '\n');
  return '0#!#' + id;
}

http.createServer((req, res) => {
  let xml = '';
  req.on('data', chunk => { xml += chunk; });
  req.on('end', () => {
    const action = (req.headers.soapaction || '').replace(/"/g, '').split('/').pop();
    res.setHeader('Content-Type', 'text/xml; charset=utf-8');
    if (field(xml, 'username') !== settings.username || field(xml, 'password') !== settings.password || !['templateSMS', 'broadcast'].includes(action)) {
      res.statusCode = 500;
      return res.end(envelope('<soap:Fault><faultcode>soap:Client</faultcode><faultstring>'
        + (action === 'templateSMS' || action === 'broadcast' ? 'Authentication failed' : 'Unknown operation') + '</faultstring></soap:Fault>'));
    }
    const numbers = action === 'broadcast' ? field(xml, 'phoneNumber').split(',') : [field(xml, 'phoneNumber')];
    const result = numbers.map(number => send(number, xml)).join('#!#');
    res.end(envelope('<' + action + 'Response xmlns="http://tempuri.org/"><' + action + 'Result>' + result + '</' + action + 'Result></'
      + action + 'Response>'));
  });
}).listen(Number(process.env.SMS_PORT || 58081), 'localhost');
