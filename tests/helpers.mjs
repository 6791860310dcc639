// Starts Debian's Chromium and signs in through the sign-in stand-in as a seeded user.
import { chromium } from 'playwright-core';
import { after, before } from 'node:test';

export const app = 'http://localhost:5000';
export const users = {
    super: ['super@garbelio.test', 'Super-Passw0rd'],
    admin: ['admin@garbelio.test', 'Admin-Passw0rd'],
    support: ['support@garbelio.test', 'Support-Passw0rd'],
    carl: ['carl@northwind.test', 'Carl-Passw0rd'],
    mia: ['mia@northwind.test', 'Mia-Passw0rd'],
    nora: ['nora@example.test', 'Nora-Passw0rd'],
    otto: ['otto@example.test', 'Otto-Passw0rd'],
};

/** Makes the backend answer requests to the path (a glob) with the status, as a failing server would. */
export const failBackend = (page, path, status = 500) => page.route(`https://localhost:5001/${path}`,
    route => route.fulfill({ status, headers: { 'access-control-allow-origin': '*' } }));

let browser;
before(async () => {
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'],
    });
});
after(() => browser.close());

/** A new browser context at the sign-in form of the app's start. */
export async function openApp(path = '/') {
    const context = await browser.newContext({ ignoreHTTPSErrors: true, acceptDownloads: true });
    const page = await context.newPage();
    page.setDefaultTimeout(30000);
    await page.goto(app + path);
    return page;
}

export async function fillSignIn(page, [email, password]) {
    await page.fill('#email', email);
    await page.fill('#password', password);
    await page.click('#next');
}

/** Signs in and waits until the app shows its menu. */
export async function signIn(user, path = '/') {
    const page = await openApp(path);
    await page.waitForSelector('#email');
    await fillSignIn(page, user);
    await page.waitForSelector('nav >> text=Overview');
    return page;
}

/** Waits until the page shows the text under root. */
export async function see(page, text, root = 'body') {
    await page.locator(root).getByText(text, { exact: false }).first().waitFor();
}

/** Waits until an input under root holds a value that starts with the text. */
export async function seeValue(page, text, root = 'body') {
    await page.waitForFunction(([root, text]) =>
        [...document.querySelectorAll(`${root} input`)].some(i => i.value.startsWith(text)), [root, text]);
}
