import { test } from 'node:test';
import assert from 'node:assert/strict';
import { app, failBackend, fillSignIn, openApp, see, signIn, users } from './helpers.mjs';

test('a wrong password is refused; sign-in shows the first name; logging out ends at the start', async () => {
    const page = await openApp();
    await page.waitForSelector('#email');
    await fillSignIn(page, [users.mia[0], 'Wrong-Passw0rd']);
    await see(page, 'Wrong email or password.');
    await fillSignIn(page, users.mia);
    await see(page, 'WelcomeUser, Mia');

    await failBackend(page, 'AzureADUser');
    await page.click('a.user-icon');
    await see(page, '500', '.received-exception');
    await page.unrouteAll();
    await page.reload();
    await see(page, 'mia@northwind.test');
    await page.click('#logout');
    await page.waitForSelector('#email');
    assert.match(page.url(), /authorize/);
    await page.context().close();
});
