// The server replaces both placeholders, quotes included, with its version and API contract.
const clientVersion = '__GARVILIO_CLIENT_VERSION__';
const apiContract = '__GARVILIO_API_CONTRACT__';

export async function request(path, method = 'GET', body) {
  const response = await fetch(path, {
    method, credentials: 'same-origin', cache: 'no-store',
    headers: { 'Accept': 'application/json', 'Content-Type': 'application/json',
      'X-GarviLio-Client-Version': clientVersion, 'X-GarviLio-Api-Contract-Version': apiContract },
    body: body === undefined ? undefined : JSON.stringify(body)
  });
  const data = response.status === 204 ? null : await response.json().catch(() => null);
  if (!response.ok) throw Object.assign(new Error(data?.error || data?.message || 'http_' + response.status), { status: response.status });
  return data;
}

// A lapsed session is renewed once from the remembered device before the call fails.
export async function api(path, method, body) {
  try { return await request(path, method, body); }
  catch (error) {
    if (error.status !== 401 || path === '/mobile/auth/login' || path === '/mobile/auth/refresh') throw error;
    await request('/mobile/auth/refresh', 'POST', {});
    return request(path, method, body);
  }
}
