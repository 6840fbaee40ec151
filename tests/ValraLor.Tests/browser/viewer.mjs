// Drives the web viewer page in Debian's headless Chromium: loads it, joins the room as a viewer
// and waits for a chat line and a screen frame that a native member sends. Prints JOINED once in
// the room and OK at the end; any failure exits non-zero.
import { chromium } from 'playwright-core';

const [url, chatText] = process.argv.slice(2);
const browser = await chromium.launch({
  executablePath: process.env.CHROMIUM_PATH || '/usr/bin/chromium',
  args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
    '--disable-component-update', '--disable-sync'],
});
try {
  const page = await (await browser.newContext({ ignoreHTTPSErrors: true })).newPage();
  await page.goto(url);
  await page.fill('#displayName', 'Chromium viewer');
  await page.click('#joinButton');
  await page.waitForSelector('#roomView', { state: 'visible', timeout: 15000 });
  console.log('JOINED');
  await page.waitForSelector(`#chatLog :text("${chatText}")`, { timeout: 15000 });
  await page.waitForFunction(() => {
    const screen = document.getElementById('screen');
    return screen.getAttribute('src') && screen.complete && screen.naturalWidth > 0;
  }, null, { timeout: 15000 });
  console.log('OK');
} finally {
  await browser.close();
}
