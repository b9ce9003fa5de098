// Stand-in for the bank's payment REST API ("astroBank"), which can't be had here: the OAuth token
// (form body), payment initiation and submission as src/ sends them. Tokens and payments are kept
// in memory. POST /_control {"submit":"endpoint-down"} makes the next submission answer the bank's
// gateway error 500 ("could not connect to endpoint"), for the tests of that path.
const http = require('http');
const crypto = require('crypto');

const settings = { client_id: 'soexec-client', client_secret: 'soexec-secret', grant_type: 'password', scope: 'payments',
  username: 'ixririo', password: 'bank+pass&word', expires_in: 3600 };
const tokens = new Map();
const payments = new Map();
let control = {};

const iban = /^[A-Z]{2}[0-9]{2}[A-Z0-9]{10,30}$/;
const bic = /^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$/;

function answer(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function error(res, status, code, message) {
  answer(res, status, { ErrorCode: code, ErrorMessage: message });
}

function issueToken(form) {
  for (const key of ['client_id', 'client_secret', 'grant_type', 'scope', 'username', 'password']) {
    if (form.get(key) !== settings[key]) return null;
  }
  const token = { token_type: 'Bearer', access_token: crypto.randomBytes(24).toString('hex'), expires_in: String(settings.expires_in),
    scope: settings.scope, refresh_Token: crypto.randomBytes(24).toString('hex'), refresh_token_expires_in: String(2 * settings.expires_in),
    consented_on: new Date().toISOString() };
  tokens.set(token.access_token, Date.now() + settings.expires_in * 1000);
  return token;
}

function authorized(req) {
  const [type, value] = (req.headers.authorization || '').split(' ');
  return type === 'Bearer' && tokens.get(value) > Date.now() && req.headers['x-ibm-client-id'] === settings.client_id;
}

function initiate(res, request) {
  const ben = request.BeneficiaryDetails || {};
  if (!iban.test(ben.BeneficiaryIBAN || '') || !iban.test(request.PaymentIBAN || '')) return error(res, 400, '1001', 'Invalid IBAN');
  if (!bic.test(ben.BeneficiaryBankBIC || '')) return error(res, 400, '1002', 'Invalid BIC');
  if (!(Number(request.InstructedAmount) > 0)) return error(res, 400, '1003', 'Invalid amount');
  if (!/^[A-Z]{3}$/.test(request.InstructedCCY || '')) return error(res, 400, '1004', 'Invalid currency');
  const payment = { PaymentId: crypto.randomUUID(), PaymentStatus: 'PENDING', PaymentIBAN: request.PaymentIBAN,
    ContactPhoneNumber: request.ContactPhoneNumber, TotalAmount: Number(request.InstructedAmount), TotalAmountCCY: request.InstructedCCY,
    ExchangeRate: '1', ExpiryDate: new Date(Date.now() + 86400000).toISOString(), ResponseMessage: 'Payment initiated',
    BeneficiaryDetails: ben, TransactionDetails: { EndToEndId: request.EndToEndId, InstrId: request.InstrId, ValueDate: request.ValueDate,
      DetailsofPayment: request.DetailsofPayment, ChargingOption: request.ChargingOption },
    Charges: { Amount: 0, Currency: request.InstructedCCY }, Authorization: { Type: 'OTP' }, TransactionHistoryList: [] };
  payments.set(payment.PaymentId, payment);
  answer(res, 201, payment);
}

function submit(res, id, body) {
  if (control.submit === 'endpoint-down') {
    control = {};
    return answer(res, 500, { httpCode: '500', httpMessage: 'URL Open error', moreInformation: 'Could not connect to endpoint' });
  }
  const payment = payments.get(id);
  if (!payment) return error(res, 404, '1005', 'Unknown payment');
  if (payment.PaymentStatus !== 'PENDING') return error(res, 409, '1006', 'Payment already ' + payment.PaymentStatus);
  if (!/^[0-9]{4,8}$/.test(body.OTP || '')) return error(res, 400, '1007', 'Invalid OTP');
  payment.PaymentStatus = 'EXECUTED';
  payment.ResponseMessage = 'Payment executed';
  payment.TransactionHistoryList.push({ Status: 'EXECUTED', Date: new Date().toISOString() });
  answer(res, 200, payment);
}

http.createServer((req, res) => {
  let text = '';
  req.on('data', chunk => { text += chunk; });
  req.on('end', () => {
    const path = req.url.split('?')[0];
    try {
      if (req.method === 'POST' && path === '/_control') {
        control = JSON.parse(text);
        return answer(res, 200, control);
      }
      if (req.method === 'POST' && path === '/oauth2/token') {
        const token = issueToken(new URLSearchParams(text));
        return token ? answer(res, 200, token) : answer(res, 401, { error: 'invalid_client', error_description: 'Credentials refused' });
      }
      if (!authorized(req)) return error(res, 401, '2401', 'Invalid or expired token');
      if (req.method === 'POST' && path === '/payments') return initiate(res, JSON.parse(text));
      const match = path.match(/^\/payments\/([^/]+)\/submit$/);
      if (req.method === 'POST' && match) return submit(res, match[1], JSON.parse(text));
      error(res, 404, '1404', 'No such operation');
    } catch (e) {
      error(res, 400, '1400', 'Bad request: ' + e.message);
    }
  });
}).listen(Number(process.env.BANK_PORT || 58080), 'localhost');
