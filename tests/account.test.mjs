// The customer's jobs: overview, nav menu, product keys, key info, general page, cancel session.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { app, openApp, see, seeValue, signIn, users } from './helpers.mjs';

const yes = page => page.getByRole('button', { name: 'Yes', exact: true }).click();
const no = page => page.getByRole('button', { name: 'No', exact: true }).click();

test('login page shows the region and its sales phone, GB without a region', async () => {
    const page = await openApp('/login/SE');
    await see(page, 'Sweden');
    await see(page, '+46 8 555 101 00');
    await page.goto(app + '/login');
    await see(page, 'United Kingdom');
    await see(page, '+44 20 7946 0100');
    await page.context().close();
});

test('overview: Admin and Support filter the account list', async () => {
    for (const user of [users.admin, users.support]) {
        const page = await signIn(user);
        await see(page, 'Northwind AB');
        await page.fill('#accountFilter', 'ltd');
        await page.press('#accountFilter', 'Enter');
        await page.locator('text=Northwind AB').waitFor({ state: 'detached' });
        await see(page, 'Northwind Ltd');
        await page.context().close();
    }
});

test('overview: a customer picks an account and sees welcome, products, profile and links', async () => {
    const page = await signIn(users.carl);
    await see(page, 'Northwind AB');
    assert.equal(await page.locator('#accountFilter').count(), 0);
    await page.click('text=Northwind Ltd');
    await see(page, 'WelcomeUser, Carl');
    await see(page, 'Garbelio Planner');
    await see(page, 'Plan projects and resources.');
    await see(page, 'garbelio.onmicrosoft.com');
    await see(page, 'Documentation');
    await page.context().close();
});

test('overview: a one-account user lands in it; a user with no account sees NoAccount', async () => {
    const page = await signIn(users.mia);
    await page.waitForURL(app + '/northwind-ltd');
    await see(page, 'WelcomeUser, Mia');
    await page.context().close();
    const nora = await signIn(users.nora);
    await see(nora, 'NoAccount');
    await nora.context().close();
});

test('nav menu: links by role, support phone and account name', async () => {
    const carl = await signIn(users.carl, '/northwind-ltd');
    await see(carl, '+44 20 7946 0200', 'nav');
    await see(carl, 'Northwind Ltd', 'nav');
    await carl.locator('nav a', { hasText: 'Account' }).waitFor();
    assert.equal(await carl.locator('nav a', { hasText: 'SuperAdmin' }).count(), 0);
    await carl.context().close();

    const mia = await signIn(users.mia, '/northwind-ltd');
    await see(mia, 'Northwind Ltd', 'nav');
    assert.equal(await mia.locator('nav a', { hasText: 'Account' }).count(), 0);
    await mia.context().close();

    const admin = await signIn(users.super);
    await admin.locator('nav a', { hasText: 'SuperAdmin' }).waitFor();
    await admin.context().close();

    // An unknown account's name fails to load in the menu; the app goes on working.
    const lost = await signIn(users.carl, '/account/productkeys/gone');
    await lost.evaluate(() => Blazor.navigateTo('/account/productkeys/northwind-ltd'));
    await lost.click('text=NWL-PLAN-0001');
    await seeValue(lost, 'SN-1001', '.modal-content');
    await lost.context().close();
});

test('product keys: all products, then one product from the overview', async () => {
    const page = await signIn(users.carl, '/northwind-ltd');
    await page.click('nav >> text=Account');
    await see(page, 'NWL-SYNC-0003');
    await see(page, 'NWL-VIEW-0002');
    await page.click('text=Overview');
    await page.locator('.card', { hasText: 'Garbelio Viewer' }).getByText('ProductKeys').click();
    await see(page, 'NWL-VIEW-0002');
    assert.equal(await page.locator('text=NWL-SYNC-0003').count(), 0);
    await page.context().close();

    // The Account column shows for a customer's account and not for one where the user is a member.
    const otto = await signIn(users.otto, '/account/productkeys/northwind-ab');
    await see(otto, 'Northwind AB', 'table');
    await otto.evaluate(() => Blazor.navigateTo('/account/productkeys/northwind-ltd'));
    await see(otto, 'NWL-PLAN-0001', 'table');
    assert.equal(await otto.locator('table').getByText('Northwind AB').count(), 0);
    await otto.context().close();
});

test('key info: details, maximum releases, reset and release of the single user', async () => {
    const page = await signIn(users.admin, '/account/productkeys/northwind-ltd');
    await page.click('text=NWL-PLAN-0001');
    const dialog = page.locator('.modal-content');
    await see(page, 'Planner Connected', '.modal-content');
    await seeValue(page, 'SN-1001', '.modal-content');
    await seeValue(page, 'NW-LAPTOP-07', '.modal-content');
    await dialog.locator('#maxCancelSessions').fill('5');
    await dialog.getByRole('button', { name: 'Update' }).click();
    await seeValue(page, '1 Of 5 Until', '.modal-content');
    await dialog.getByRole('button', { name: 'Reset' }).click();
    await seeValue(page, '0 Of 5', '.modal-content');
    await dialog.getByRole('button', { name: 'Release' }).click();
    await see(page, 'ReleaseSingleUserQuestion [mia]');
    await yes(page);
    await page.waitForURL(app + '/account/productkeys/northwind-ltd');
    await page.click('text=NWL-PLAN-0001');
    await seeValue(page, '1 Of 5 Until', '.modal-content');
    assert.equal(await page.getByText('SingleUserName').count(), 0);
    await page.context().close();
});

test('release: a refused release shows its message; No returns to the keys', async () => {
    const page = await signIn(users.carl, '/releasesingleuser/northwind-ltd/NWL-SYNC-0003/carl');
    await see(page, 'ReleaseSingleUserQuestion [carl]');
    await yes(page);
    await see(page, 'ReleaseSingleUserFailed');
    await page.goto(app + '/releasesingleuser/northwind-ltd/NWL-SYNC-0003/carl');
    await see(page, 'ReleaseSingleUserQuestion [carl]');
    await no(page);
    await page.waitForURL(app + '/account/productkeys/northwind-ltd');
    await page.context().close();
});

test('general: an Admin renames and changes region, an empty name is refused, a customer reads only', async () => {
    const page = await signIn(users.admin, '/account/customer/northwind-ab');
    await seeValue(page, 'Northwind AB');
    await page.fill('#customer', '');
    await page.click('text=Save');
    await see(page, 'NameEmpty');
    await page.fill('#customer', ' ');
    await page.click('text=Save');
    await see(page, 'SavingError');
    await page.fill('#customer', 'Northwind Nordic AB');
    await page.selectOption('#region', 'SE');
    await page.click('text=Save');
    await see(page, 'UpdatedSuccessfully');
    await page.reload();
    await seeValue(page, 'Northwind Nordic AB');
    assert.equal(await page.inputValue('#region'), 'SE');
    await page.fill('#customer', 'Northwind AB');
    await page.selectOption('#region', 'SE-Skane');
    await page.click('text=Save');
    await see(page, 'UpdatedSuccessfully');
    await page.context().close();

    const carl = await signIn(users.carl, '/account/customer/northwind-ltd');
    await seeValue(carl, 'Northwind Ltd');
    assert.ok(await carl.locator('#customer').isDisabled());
    assert.equal(await carl.locator('text=Save').count(), 0);
    await carl.context().close();
});

test('cancel session: No and Yes both return to the return address', async () => {
    const path = '/cancelsession/northwind-ltd/Garbelio%20Viewer/NWL-VIEW-0002/mia/account%2Fproductkeys%2Fnorthwind-ltd';
    const page = await signIn(users.carl, path);
    await see(page, 'CancelQuestion [Garbelio Viewer - mia]');
    await no(page);
    await page.waitForURL(app + '/account/productkeys/northwind-ltd');
    await page.goto(app + path);
    await see(page, 'CancelQuestion [Garbelio Viewer - mia]');
    await yes(page);
    await page.waitForURL(app + '/account/productkeys/northwind-ltd');
    await page.goto(app + path.replace('NWL-VIEW-0002', 'NWA-PLAN-0004'));
    await yes(page);
    await see(page, '404', 'h5.validation-error');
    await page.context().close();
});
