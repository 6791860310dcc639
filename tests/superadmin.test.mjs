// The super admin's jobs: keys, accounts, search and exports, users, setup and the backend's tests.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { readFile } from 'node:fs/promises';
import { app, failBackend, fillSignIn, openApp, see, seeValue, signIn, users } from './helpers.mjs';

const yes = page => page.getByRole('button', { name: 'Yes', exact: true }).click();
const no = page => page.getByRole('button', { name: 'No', exact: true }).click();
// Buttons with an icon have its mark in their name, so a RegExp names them.
const click = (page, name, root = 'body') => page.locator(root).getByRole('button', { name, exact: true }).click();

async function addDirectoryUser(page, email, firstName, lastName, password) {
    for (const [field, value] of [['email', email], ['firstname', firstName], ['lastname', lastName], ['password', password], ['confirmpassword', password]])
        await page.fill(`#${field}`, value);
    await click(page, 'Add', '.modal-content');
}

/** Clicks the button and returns the downloaded CSV as text (the export writes UTF-16). */
async function download(page, button) {
    const [file] = await Promise.all([page.waitForEvent('download'), button.click()]);
    return (await readFile(await file.path())).toString('utf16le');
}

test('add key: required, on the account, invalid, used, then a free key confirmed and listed', async () => {
    const page = await signIn(users.super, '/account/productkeys/northwind-ab');
    await click(page, /AddKey$/);
    const tryKey = async (key, message) => {
        await page.fill('#productkey', key);
        await click(page, 'Add', '.modal-content');
        await see(page, message, '.modal-content');
    };
    await tryKey('', 'KeyRequired');
    await tryKey('nwa-plan-0004', 'KeyExists');
    await tryKey('NOPE-0000', 'KeyInvalid');
    await tryKey('NWL-VIEW-0002', 'KeyUsed');
    await page.fill('#productkey', 'FREE-VIEW-1002');
    await click(page, 'Add', '.modal-content');
    await see(page, 'KeyAssociatedWithCompany Fabrikam AB. AreYouSure');
    await yes(page);
    await see(page, 'FREE-VIEW-1002', 'table');

    await click(page, /AddKey$/);
    await page.fill('#productkey', 'FREE-SYNC-1003');
    await click(page, 'Add', '.modal-content');
    await see(page, 'Litware Inc');
    await failBackend(page, 'Account/RegisterKey/**');
    await yes(page);
    await see(page, '500', '.received-exception');
    await page.context().close();
});

test('delete account: No returns to its keys, Yes removes it', async () => {
    const page = await signIn(users.super, '/account/productkeys/tailspin');
    await click(page, /DeleteAccount$/);
    await see(page, 'Tailspin Toys', '.modal-content');
    await no(page);
    await page.waitForURL(app + '/account/productkeys/tailspin');
    await see(page, 'TST-VIEW-0005');
    await click(page, /DeleteAccount$/);
    await see(page, 'Tailspin Toys', '.modal-content');
    await yes(page);
    await page.waitForURL(app + '/');
    await see(page, 'Northwind Ltd');
    assert.equal(await page.locator('main').getByText('Tailspin Toys').count(), 0);
    await page.context().close();
});

test('search: accounts with CSV exports, a single hit, keys, users with export, no results', async () => {
    const page = await signIn(users.super, '/superadmin/search');
    await click(page, 'Search', '.card:has(#accountName)');
    await see(page, 'SearchTextRequired');
    await page.fill('#accountName', 'northwind');
    await click(page, 'Search', '.card:has(#accountName)');
    await see(page, 'Sweden - Skane', 'table');
    let csv = await download(page, page.getByRole('button', { name: 'ExportToCSV' }));
    assert.match(csv, /Sep=;\nNamn;Region;Created By;Created Time\n/);
    assert.match(csv, /\nNorthwind AB;Sweden - Skane;super@garbelio.test;[^;\n]+\nNorthwind Ltd;United Kingdom;/);
    await page.check('#includeSN');
    csv = await download(page, page.getByRole('button', { name: 'ExportToCSV' }));
    assert.match(csv, /;Serial Number;Contract Type;Licence Type;User Limit;Expiry Date\n/);
    assert.match(csv, /\nNorthwind Ltd;United Kingdom;super@garbelio.test;[^;\n]+;SN-1001;Subscription;SingleUser;1;/);
    assert.match(csv, /\nNorthwind AB;Sweden - Skane;[^\n]*;SN-2001;Subscription;Concurrent;10;/);

    await page.fill('#accountName', 'northwind ltd');
    await click(page, 'Search', '.card:has(#accountName)');
    await page.waitForURL(app + '/account/productkeys/northwind-ltd');

    await page.goto(app + '/superadmin/search');
    await page.fill('#productKey', 'PLAN-000');
    await click(page, 'Search', '.card:has(#productKey)');
    await see(page, 'Northwind AB', 'table');
    await see(page, 'Northwind Ltd', 'table');

    await page.fill('#user', 'northwind.test');
    await click(page, 'Search', '.card:has(#user)');
    await see(page, 'mia@northwind.test', 'table');
    csv = await download(page, page.getByRole('button', { name: 'ExportToCSV' }));
    assert.match(csv, /\nAccount;Email;First Name;Last Name;Created By;Created Time;Last Login Time\nNorthwind Ltd;carl@northwind.test;Carl;Customer;super@garbelio.test;[^;\n]+;[^;\n]*\nNorthwind AB;carl@northwind.test;[^\n]*\nNorthwind Ltd;mia@northwind.test;Mia;Member;/);
    await page.click('text=mia@northwind.test');
    await page.waitForURL(app + '/account/users/northwind-ltd');

    await page.goto(app + '/superadmin/search/Account/zzz');
    await see(page, 'NoResults');
    await page.context().close();
});

test('create a customer account from a free key', async () => {
    const page = await signIn(users.super, '/superadmin/accounts');
    for (const [key, message] of [['', 'KeyRequired'], ['NOPE-0000', 'KeyInvalid'], ['NWL-PLAN-0001', 'KeyUsed']]) {
        await page.fill('#productkey', key);
        await click(page, 'Add');
        await see(page, message);
    }
    await page.fill('#productkey', 'FREE-PLAN-1001');
    await click(page, 'Add');
    await see(page, 'KeyAssociatedCompany Contoso Ltd. AreYouSure');
    await yes(page);
    await page.waitForURL(/localhost:5000\/[0-9a-f]{32}$/);
    await see(page, 'Contoso Ltd', 'nav');
    await page.click('nav >> text=Account');
    await see(page, 'FREE-PLAN-1001', 'table');

    await page.goto(app + '/superadmin/accounts');
    await page.fill('#productkey', 'FREE-SYNC-1003');
    await click(page, 'Add');
    await see(page, 'KeyAssociatedCompany Litware Inc');
    await failBackend(page, 'Account/RegisterAccount/**');
    await yes(page);
    await see(page, '500', '.received-exception');
    await page.context().close();
});

test('account users: add a directory user, add a new one through the dialog, delete one', async () => {
    const page = await signIn(users.carl, '/account/users/northwind-ab');
    await page.fill('#newUserEmail', 'nora@example.test');
    await click(page, 'Add');
    await see(page, 'nora@example.test', 'table');
    await page.fill('#newUserEmail', 'nora@example.test');
    await click(page, 'Add');
    await see(page, 'UserExists');

    await page.fill('#newUserEmail', 'new.member@example.test');
    await click(page, 'Add');
    const dialog = '.modal-content';
    await seeValue(page, 'new.member@example.test', dialog);
    assert.ok(await page.locator(`${dialog} #email`).isDisabled());
    await click(page, 'Add', dialog);
    await see(page, 'FirstNameRequired', dialog);
    await see(page, 'LastNameRequired', dialog);
    await see(page, 'PasswordRequired', dialog);
    await page.fill('#firstname', 'Nils');
    await page.fill('#lastname', 'Newman');
    await page.fill('#password', 'Nils-Passw0rd');
    await page.fill('#confirmpassword', 'Nils-Passw0rd?');
    await click(page, 'Add', dialog);
    await see(page, 'PasswordsDontMatch', dialog);
    await page.fill('#password', 'password');
    await page.fill('#confirmpassword', 'password');
    await click(page, 'Add', dialog);
    await see(page, 'PasswordInvalid', dialog);
    await page.fill('#password', 'Nils-Passw0rd');
    await page.fill('#confirmpassword', 'Nils-Passw0rd');
    await click(page, 'Add', dialog);
    await see(page, 'new.member@example.test', 'table');

    await page.locator('tr', { hasText: 'nora@example.test' }).getByText('Delete').click();
    await see(page, 'nora@example.test', '.modal-content');
    await yes(page);
    await page.waitForURL(app + '/account/users/northwind-ab');
    await see(page, 'new.member@example.test', 'table');
    assert.equal(await page.locator('text=nora@example.test').count(), 0);

    // A failed directory lookup shows its error and opens no dialog to create the user.
    await failBackend(page, 'AzureADUser/*');
    await page.fill('#newUserEmail', 'someone@example.test');
    await click(page, 'Add');
    await see(page, '500', '.received-exception');
    assert.equal(await page.locator('.modal-content').count(), 0);
    await page.context().close();
});

test('super admin users: admins, directory search, add a user, reset a password and sign in with it', async () => {
    const page = await signIn(users.super, '/superadmin/users');
    await see(page, 'admin@garbelio.test', '#admins');
    await see(page, 'Support', '#admins');
    await page.fill('#userSearch', 'northwind');
    await click(page, 'Search');
    await see(page, 'mia@northwind.test', '#foundUsers');

    await click(page, 'AddUser');
    await page.fill('#email', 'dina.example.test');
    await click(page, 'Add', '.modal-content');
    await see(page, 'EmailInvalid', '.modal-content');
    await addDirectoryUser(page, 'mia@northwind.test', 'Mia', 'Again', 'Mia-Passw0rd');
    await see(page, 'UserExists', '.modal-content');
    await addDirectoryUser(page, 'dina@example.test', 'Dina', 'Directory', 'Dina-Passw0rd');
    await page.locator('.modal-content').waitFor({ state: 'detached' });
    await page.fill('#userSearch', 'dina');
    await click(page, 'Search');
    await page.locator('#foundUsers tr', { hasText: 'dina@example.test' }).getByText('ResetPassword').click();

    await page.waitForURL(app + '/resetpassword/dina@example.test');
    await page.fill('#password', 'dina');
    await page.fill('#confirmpassword', 'dina');
    await click(page, 'OK');
    await see(page, 'PasswordInvalid');
    await page.fill('#password', 'Dina-N3w-Passw0rd');
    await page.fill('#confirmpassword', 'Dina-N3w-Passw0rd');
    await click(page, 'OK');
    await page.waitForURL(app + '/superadmin/users');

    // The dev server takes an address ending in ".test" for a file, so the app navigates itself.
    await page.evaluate(() => Blazor.navigateTo('/resetpassword/ghost@example.test'));
    await page.fill('#password', 'Ghost-Passw0rd');
    await page.fill('#confirmpassword', 'Ghost-Passw0rd');
    await click(page, 'OK');
    await see(page, 'ResetPasswordUserError');
    await page.context().close();

    const dina = await openApp();
    await dina.waitForSelector('#email');
    await fillSignIn(dina, ['dina@example.test', 'Dina-Passw0rd']);
    await see(dina, 'Wrong email or password.');
    await fillSignIn(dina, ['dina@example.test', 'Dina-N3w-Passw0rd']);
    await see(dina, 'NoAccount');
    await dina.context().close();
});

test('setup: contacts, products, links, region products and sub-regions', async () => {
    const page = await signIn(users.super, '/superadmin/setup');
    const contacts = '#setupContacts';
    await page.locator(`${contacts} option[value="SE"]`).waitFor({ state: 'attached' });
    await page.selectOption(`${contacts} #region`, 'SE');
    await seeValue(page, '+46 8 555 101 00', contacts);
    await page.fill('#supportEmail', 'help.se@garbelio.test');
    await click(page, 'Update', contacts);

    await page.selectOption('#products', 'SYNC');
    await seeValue(page, 'Garbelio Sync', '#setupProducts');
    await page.fill('#productIcon', '/sync2.png');
    await click(page, 'Update', '#setupProducts');
    await see(page, 'UpdatedSuccessfully', '#setupProducts');

    const links = '#setupLinks';
    const linkSelect = page.locator(`${links} select`).nth(1);
    await linkSelect.selectOption('NewItem');
    await click(page, 'Update', links);
    await see(page, 'NameRequired', links);
    await page.fill('#linkName', 'Status');
    await page.fill('#linkURL', 'https://status.garbelio.test/');
    await click(page, 'Update', links);
    await linkSelect.locator('option', { hasText: 'Status' }).waitFor({ state: 'attached' });
    await page.fill('#linkName', 'Service status');
    await click(page, 'Update', links);
    await linkSelect.locator('option', { hasText: 'Service status' }).waitFor({ state: 'attached' });
    await click(page, /DeleteLink$/);
    await linkSelect.locator('option', { hasText: 'Service status' }).waitFor({ state: 'detached' });

    const regionProducts = '#setupRegionProducts';
    await page.selectOption(`${regionProducts} #products`, 'VIEW');
    await page.fill('#description', 'View, measure and mark up drawings.');
    await click(page, 'Update', regionProducts);

    await page.fill('#newsubregion', '');
    await click(page, 'Add', '#setupSubRegions');
    await see(page, 'Sub region is empty');
    await page.fill('#newsubregion', 'North/South');
    await click(page, 'Add', '#setupSubRegions');
    await see(page, 'Sub region cannot contain characters');
    await page.selectOption('#setupSubRegions #region', 'SE');
    await page.fill('#newsubregion', 'Skane');
    await click(page, 'Add', '#setupSubRegions');
    await see(page, 'Sub region already exists');
    await page.fill('#newsubregion', 'Norrland');
    await click(page, 'Add', '#setupSubRegions');
    await page.locator('#subregion option', { hasText: 'Sweden - Norrland' }).waitFor({ state: 'attached' });

    await page.reload();
    await page.locator(`${contacts} option[value="SE"]`).waitFor({ state: 'attached' });
    await page.selectOption(`${contacts} #region`, 'SE');
    await seeValue(page, 'help.se@garbelio.test', contacts);
    await page.locator(`${regionProducts} option[value="VIEW"]`).waitFor({ state: 'attached' });
    await page.selectOption(`${regionProducts} #products`, 'VIEW');
    assert.equal(await page.inputValue('#description'), 'View, measure and mark up drawings.');

    await failBackend(page, 'Region/UpdateRegionContacts');
    await click(page, 'Update', contacts);
    await see(page, '500', '.received-exception');
    await page.reload();
    await failBackend(page, 'Product/UpdateRegionProduct');
    await page.locator(`${regionProducts} option[value="VIEW"]`).waitFor({ state: 'attached' });
    await click(page, 'Update', regionProducts);
    await see(page, '500', '.received-exception');
    await page.context().close();
});

test('test page: the backend tests run for a super admin and are hidden from an admin', async () => {
    const page = await signIn(users.super, '/superadmin/search');
    await page.click('text=Test');
    await click(page, 'RunTests');
    await see(page, 'Delete account user', '#testResults');
    const rows = await page.locator('#testResults tr').allInnerTexts();
    assert.equal(rows.length, 11);
    assert.ok(rows.every(r => r.includes('Passed')), rows.join('\n'));
    await page.context().close();

    const admin = await signIn(users.admin, '/superadmin/search');
    await see(admin, 'Setup');
    assert.equal(await admin.locator('text=Test').count(), 0);
    await admin.goto(app + '/superadmin/test');
    await see(admin, 'Setup');
    assert.equal(await admin.locator('#runTests').count(), 0);
    await admin.context().close();
});
