// Reads the organic results of a Brave, Google, Bing, DuckDuckGo or Mojeek results page open in the
// research browser. It is one expression for ExecuteScriptAsync and returns a TerritorySearchPage:
// { status, hits: [{ url, title, snippet }], noResults, unresolved, query, rewritten }.
(() => {
  const hits = [], seen = new Set();
  let unresolved = 0;
  const text = node => (node?.innerText || node?.textContent || '').replace(/\s+/g, ' ').trim();
  const web = value => /^https?:\/\//i.test(value || '');
  // A tracking link whose destination is in its query is kept as it is; TerritoryWeb.Unwrap reads it.
  const wrapped = link => {
    let url;
    try { url = new URL(link.href); } catch { return null; }
    const host = url.hostname.replace(/^www\./, ''), path = url.pathname;
    if (host === 'search.brave.com' && path.replace(/\/$/, '') === '/go/v1') return '';
    if (/^google\.co(m|\.uk)$/.test(host) && ['/goto', '/url', '/local_url'].includes(path))
      return ['url', 'q', 'u'].some(key => web(url.searchParams.get(key))) ? link.href : '';
    if (/(^|\.)bing\.com$/.test(host) && path === '/ck/a') return (url.searchParams.get('u') || '').startsWith('a1') ? link.href : '';
    if (/(^|\.)duckduckgo\.com$/.test(host) && path.startsWith('/l/')) return web(url.searchParams.get('uddg')) ? link.href : '';
    return null;
  };
  const add = (link, block, breadcrumb) => {
    if (!link || seen.has(link) || link.closest('#rhs')) return;
    seen.add(link);
    const title = text(link.querySelector('h3') || link);
    let url = link.getAttribute('data-url') || '';
    if (!web(url)) {
      const wrapper = wrapped(link);
      url = wrapper === null ? link.href : wrapper;
      // An opaque Brave redirect is replaced by the address printed in its result block.
      if (!url && breadcrumb) url = (text(block).replace(title, '').match(/https?:\/\/[^\s›<>"]+/i) || [''])[0];
    }
    if (!url) { unresolved++; return; }
    if (!web(url)) return;
    hits.push({ url, title, snippet: text(block).replace(title, '').trim().slice(0, 600) });
  };
  const all = selector => [...document.querySelectorAll(selector)];
  all('#search a > h3').forEach(h3 => add(h3.parentElement, h3.parentElement.closest('[data-hveid]') || h3.parentElement.parentElement));
  all('#main h3 > a').forEach(a => add(a, a.closest('[data-hveid]') || a.parentElement.parentElement));
  all('#b_results li.b_algo h2 a').forEach(a => add(a, a.closest('li.b_algo')));
  all('div.snippet[data-type=web]').forEach(block => add(block.querySelector('a.title') || block.querySelector('h3')?.closest('a') || block.querySelector('a'), block, true));
  all('article[data-testid=result] h2 a').forEach(a => add(a, a.closest('article')));
  all('.results-standard h2 a').forEach(a => add(a, a.closest('li') || a.closest('.results-standard')));
  const body = text(document.body);
  const challenge = /^consent\./.test(location.hostname)
    || document.querySelector('iframe[src*="captcha"], iframe[src*="challenges.cloudflare.com"], form[action*="captcha"], #captcha-form, .g-recaptcha, .h-captcha')
    || hits.length === 0 && /unusual traffic|not a robot|verify you are (a )?human|before you continue|confirm you.re not a bot/i.test(body);
  const noResults = hits.length === 0 && unresolved === 0 && !challenge
    && /did not match any documents|no results found|there are no results for|no pages found matching|no web results/i.test(body);
  const box = document.querySelector('textarea[name=q], input[name=q]');
  return {
    status: challenge ? 'Search page needs attention in the browser.' : '',
    hits, noResults, unresolved,
    query: (box?.value || '').trim(),
    rewritten: /showing results for|including results for|search instead for/i.test(text(document.querySelector('#taw, #fprs, #topstuff')))
  };
})()
