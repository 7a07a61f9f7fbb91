/*
 * The one script of the web front end. The policy is script-src 'self', so nothing is inline: the
 * server's HTML carries classes, ids and data-* attributes and this file attaches the behaviour.
 * Every request goes out as a POST with the session's csrf token and X-Requested-With.
 */
(function ($) {
    'use strict';

    var csrfToken = $.trim($('#csrf-token').text());
    var ajaxTimeout = parseInt($('body').data('ajax-timeout'), 10) || 30000;
    var clickToClose = $.trim($('#lbl-click-to-close').text());

    // ---------------------------------------------------------------- requests

    function toPairs(data) {
        if (data instanceof $) { return data.find(':input').addBack(':input').serializeArray(); }
        if ($.isArray(data)) { return data.slice(); }
        var out = [];
        $.each(data || {}, function (k, v) {
            if ($.isArray(v)) { $.each(v, function (i, x) { out.push({ name: k, value: x }); }); }
            else if (v !== undefined && v !== null) { out.push({ name: k, value: v }); }
        });
        return out;
    }

    function post(url, data, dataType) {
        var pairs = toPairs(data).filter(function (p) { return p.name !== 'csrf'; });
        pairs.push({ name: 'csrf', value: csrfToken });
        return $.ajax({
            url: '/' + url.replace(/^\//, ''),
            method: 'POST',
            data: $.param(pairs),
            dataType: dataType || (/\.json(\?|$)/.test(url) ? 'json' : 'html'),
            headers: { 'X-Requested-With': 'XMLHttpRequest' },
            timeout: ajaxTimeout
        });
    }

    function failed(xhr) {
        var r = xhr && xhr.responseJSON;
        if (!r && xhr && xhr.responseText && xhr.responseText.charAt(0) === '{') {
            try { r = JSON.parse(xhr.responseText); } catch (e) { r = null; }
        }
        if (xhr && xhr.status === 401 && !r) { location.reload(); return; }
        showResult(r || { Result: false, Title: (xhr && xhr.statusText) || 'Error', Message: '' });
    }

    // Posts to a *.json resource and shows its {Result, Title, Message}; resolves with the answer.
    function postJSON(url, data, quiet) {
        return post(url, data, 'json').then(function (r) {
            if (!quiet || !r.Result) { showResult(r); }
            return r;
        }, function (xhr) { failed(xhr); return $.Deferred().reject(xhr); });
    }

    // ---------------------------------------------------------------- screen overlay

    function openOverlay($o) {
        $o.addClass('show');
        if ($o.hasClass('timeout-close')) { setTimeout(function () { closeOverlay($o); }, 4000); }
    }

    function closeOverlay($o) {
        $o.removeClass('show');
        if ($o.hasClass('dynamic')) { setTimeout(function () { $o.remove(); }, 200); }
    }

    function showResult(r) {
        if (!r) { return; }
        var kind = r.Result ? 'success' : 'danger';
        var icon = r.Result ? 'la-check' : 'la-exclamation-triangle';
        var $o = $('<div class="screen-overlay dynamic click-to-close"><div class="overlay-inner">' +
            '<div class="overlay-icon"><i class="la ' + icon + '"></i></div><div class="overlay-text">' +
            '<h5></h5><div class="overlay-message"></div><div class="overlay-ctc"></div></div></div></div>');
        $o.addClass(kind).toggleClass('timeout-close', !!r.Result);
        $o.find('h5').text(r.Title || '');
        $o.find('.overlay-message').html(r.Message || '');
        $o.find('.overlay-ctc').text(clickToClose);
        $('body').append($o);
        openOverlay($o);
    }

    $(document).on('click', '.screen-overlay.click-to-close', function () { closeOverlay($(this)); });

    // ---------------------------------------------------------------- modals and fragments

    function loadModal(url, data) {
        return post(url, data, 'html').then(function (html) {
            var $html = $($.parseHTML(html, document, false));
            var $modal = $html.filter('.modal').add($html.find('.modal')).first();
            if (!$modal.length) { $modal = $('<div class="modal" tabindex="-1" role="dialog"><div class="modal-dialog"><div class="modal-content"><div class="modal-body"></div></div></div></div>'); $modal.find('.modal-body').append($html); }
            $modal.addClass('ajax-src').data('src', url).data('params', data);
            $('body').append($modal);
            init($modal);
            $modal.on('hidden.bs.modal', function () { $modal.remove(); }).modal('show');
            return $modal;
        }, failed);
    }

    function loadInto($el, url, data) {
        $el = $($el).addClass('loading');
        return post(url, data, 'html').then(function (html) {
            $el.html(html).addClass('ajax-src').data('src', url).data('params', data);
            init($el);
            return $el;
        }, failed).always(function () { $el.removeClass('loading'); });
    }

    // What a modal's form posts to, by modal id (the button pressed can choose another target).
    var modalTargets = {
        'modal-laps-new-auth-req': 'request-auth.json',
        'modal-laps-new-just-req': 'record-justification.json',
        'modal-laps-req-auth': 'update-auth.json',
        'modal-laps-req-auth-canc': 'cancel-auth.json',
        'modal-comp-info': 'savecompinfo.json',
        'google-auth-qr': 'tfa-enable.json',
        'google-auth-disable': 'tfa-disable.json',
        'modal-user-new': 'save-user-add-user.json',
        'modal-user-edit': 'save-user-access-level.json',
        'modal-user-remove': 'save-user-remove.json',
        'modal-user-ratelimit': 'save-user-rate-limit.json',
        'modal-user-disable-tfa': 'save-user-disable-tfa.json',
        'modal-user-enable-aeb': 'change-user-expired-acc-bypass.json',
        'modal-user-disable-aeb': 'change-user-expired-acc-bypass.json',
        'modal-user-selfserv': 'save-user-self-service.json',
        'modal-smtp-test-email': 'email-send-test.json',
        'modal-entra-tenant-conf': 'save-entra-tenant-config.json',
        'modal-entra-tenant-del-conf': 'delete-entra-tenant-config.json',
        'modal-save-permissions': 'save-permissions.json',
        'modal-permission-snapshots': 'create-perm-snapshot.json',
        'modal-permission-snapshot-conf': 'restore-perm-snapshot.json',
        'modal-rename-container': 'rename-container-save.json',
        'modal-saml-configuration': 'save-saml-settings.json',
        'modal-saml-config-idp-email-conf': 'save-saml-idp-email-rules.json',
        'modal-saml-idp-list': 'save-saml-idp-changes.json',
        'manage-notification': 'save-notification.json'
    };
    var buttonTargets = {
        'btn-conf-reset-pw-dt': 'expirepassword.json',
        'btn-conf-req-reset-pw': 'request-auth.json',
        'btn-notification-delete': 'cancel-notification.json'
    };

    function modalTarget($modal, btn) {
        if ($modal.attr('id') === 'modal-permission-snapshot-conf' && ($modal.data('params') || {}).mode) { return 'delete-perm-snapshot.json'; }
        return (btn && buttonTargets[btn.id]) || modalTargets[$modal.attr('id')];
    }

    var lastSubmitter = null;
    // Many confirm buttons are type="button": they submit their dialog's form when it has a target.
    $(document).on('click', '.modal-footer button[type=button]:not([data-dismiss])', function () {
        var $f = $(this).closest('form');
        if (!$f.length || !modalTarget($f.closest('.modal'), this)) { return; }
        lastSubmitter = this;
        $f.trigger('submit');
    });
    $(document).on('click', 'form :submit', function () { lastSubmitter = this; });

    $(document).on('submit', '.modal form', function (e) {
        var $form = $(this), $modal = $form.closest('.modal');
        var btn = lastSubmitter && $.contains(this, lastSubmitter) ? lastSubmitter : null;
        lastSubmitter = null;
        var target = modalTarget($modal, btn);
        if (!target) { return; } // plain forms (search, report) keep their own action
        e.preventDefault();
        var data = $form.serializeArray();
        // Dialogs without their own request field act on the request(s) they were opened with.
        var params = $modal.data('params') || {};
        $.each(['request', 'requests'], function (i, k) {
            if (params[k] === undefined || $form.find('[name="' + k + '"], [name="' + k + '[]"]').length) { return; }
            $.each($.isArray(params[k]) ? params[k] : [params[k]], function (j, v) { data.push({ name: k, value: v }); });
        });
        if (btn && btn.name) { data.push({ name: btn.name, value: '1' }); }
        if (btn && btn.id === 'btn-conf-auth-req') { data.push({ name: 'action', value: 'auth' }); }
        if (btn && btn.id === 'btn-conf-deny-req') { data.push({ name: 'action', value: 'deny' }); }
        if ($form.find('#clpw-date').length) {
            data.push({ name: 'datetime', value: $form.find('#clpw-date').val() });
            data.push({ name: 'timezone', value: new Date().getTimezoneOffset() });
        }
        if (target === 'request-auth.json') {
            data.push({ name: 'j', value: $form.find('textarea').val() || '' });
            data.push({ name: 't', value: $modal.data('t') || $form.find('[name=m]').val() || '0' });
        }
        if (target === 'record-justification.json') { data.push({ name: 'j', value: $form.find('textarea').val() || '' }); }
        // Permissions: the save dialog posts the container's ticks (uc-up-NNNN = user ids), its id
        // (c) and the apply-to-children choice (perm-replace-child); snapshots post name or id.
        if (target === 'save-permissions.json') {
            data = $('#permissions-users').find('input').serializeArray().filter(function (p) { return p.name !== 'perm-replace-child' && p.name !== 'cb-select-user'; });
            data.push({ name: 'perm-replace-child', value: $form.find('[name=rg-apply-to-children]:checked').val() || 0 });
        }
        if (target === 'create-perm-snapshot.json') { data.push({ name: 'name', value: $form.find('#snapshot-new-name').val() }); }
        if (/-perm-snapshot\.json$/.test(target) && target !== 'create-perm-snapshot.json') { data.push({ name: 'id', value: ($modal.data('params') || {}).id }); }
        // The "disable bypass" dialog (modal-user-enable-aeb) switches the bypass off with e=1.
        if ($modal.attr('id') === 'modal-user-enable-aeb') { data.push({ name: 'e', value: 1 }); }
        postJSON(target, data).then(function (r) {
            if (!r.Result) { return; }
            $modal.modal('hide');
            if (target === 'record-justification.json') { loadModal('computer-lpass.html', { request: $form.find('[name=request]').val() || params.request }); }
            else if (/^(save-|delete-|create-|restore-|change-|rename-|tfa-|cancel-|update-|savecompinfo\.json$)/.test(target)) { refreshPage(); }
        });
    });

    // A section loaded by ajax reloads itself; otherwise the page reloads.
    function refreshPage() {
        var $c = $('#settings-ajax-container');
        if ($c.length && $c.data('src')) { loadInto($c, $c.data('src'), $c.data('params')); }
        else { location.reload(); }
    }

    // The computer list reads its container ("c") and search ("s") from posted data only, so
    // container links, the browse dialog and the search dialog post index.html.
    function postPage(url, data) {
        var $f = $('<form method="post" class="d-none"></form>').attr('action', url);
        $.each(toPairs($.extend({}, data, { csrf: csrfToken })), function (i, p) { $('<input type="hidden">').attr('name', p.name).val(p.value).appendTo($f); });
        $f.appendTo('body')[0].submit();
    }
    function openContainer(id) { postPage('/index.html', { c: id }); }

    $(document).on('click', 'a[href^="?c="], a[href^="index.html?c="], a[href^="/index.html?c="]', function (e) {
        var query = $(this).attr('href').split('?')[1], data = {};
        if (!/(^|&)c=\d+/.test(query)) { return; }
        e.preventDefault();
        new URLSearchParams(query).forEach(function (v, k) { data[k] = v; });   // c, and the Entra list's "next" page
        postPage('/index.html', data);
    });

    // ---------------------------------------------------------------- sign-in, two-factor, sign-out

    $(document).on('submit', '#login-form', function (e) {
        e.preventDefault();
        var $f = $(this).addClass('loading');
        post('process-login.json', $f, 'json').then(function (r) {
            if (r.Result) { location.reload(); } else { showResult(r); }
        }, failed).always(function () { $f.removeClass('loading'); });
    });

    function tfaData($f) {
        var data = $f.serializeArray().filter(function (p) { return p.name !== 'cb-tfa-remember'; });
        data.push({ name: 'remember', value: $f.find('#cb-tfa-remember').is(':checked') ? 1 : 0 });
        return data;
    }

    $(document).on('submit', '#tfa-form, #tfa-qr-form', function (e) {
        e.preventDefault();
        var url = this.id === 'tfa-form' ? 'process-tfa.json' : 'tfa-enable-pl.json';
        var $boxes = $(this).find('.tfa-group input');
        post(url, tfaData($(this)), 'json').then(function (r) {
            // A refused code empties the boxes, so typing the next code into them is not read as a paste.
            if (r.Result) { location.href = '/index.html'; } else { $boxes.val('').first().focus(); showResult(r); }
        }, failed);
    });

    $(document).on('click', '#si-tfa-cancel', function () {
        post('tfa-cancel.json', {}, 'json').always(function () { location.reload(); });
    });

    // Six one-digit boxes: typing moves on, backspace moves back, a pasted code fills them all.
    $(document).on('input', '.tfa-group input', function () {
        var $i = $(this), v = $i.val().replace(/\D/g, ''), last = !$i.nextAll('input').length;
        if (v.length > 1) {
            last = true;
            var $all = $i.closest('.tfa-group').find('input');
            $all.slice($all.index($i)).each(function (n) { $(this).val(v.charAt(n)); });
            v = v.charAt(0);
        }
        $i.val(v);
        if (v) { $i.nextAll('input').first().focus(); }
        var $g = $i.closest('.tfa-group');
        // Only the last box (or a pasted code) submits, so mending one digit after a wrong code does not resend.
        if (last && $g.find('input').filter(function () { return !this.value; }).length === 0) { $g.closest('form').submit(); }
    });
    $(document).on('keydown', '.tfa-group input', function (e) {
        if (e.key === 'Backspace' && !this.value) { $(this).prevAll('input').first().focus(); }
    });

    $(document).on('click', '.wia-logout', function (e) {
        var href = $(this).attr('href');
        e.preventDefault();
        post('wia-logout.json', {}, 'json').always(function () { location.href = href; });
    });

    $(document).on('change', '#prof-language', function () {
        postJSON('set-language.json', { l: $(this).val() }, true).then(function (r) { if (r.Result) { location.reload(); } });
    });
    $(document).on('submit', '#prof-language-form', function (e) { e.preventDefault(); $('#prof-language').trigger('change'); });
    // Value 1 turns two-factor on (QR enrolment), 2 turns it off.
    $(document).on('click', '#prof-tfa-submit', function (e) {
        e.preventDefault();
        loadModal($(this).val() === '2' ? 'google-auth-disable.html' : 'google-auth-qr.html', {});
    });
    $(document).on('click', '#prof-tfa-forget', function (e) {
        e.preventDefault();
        postJSON('forget-tfa.json', {});
    });

    // ---------------------------------------------------------------- passwords

    $(document).on('click', '.show-password-toggle', function (e) {
        e.preventDefault();
        var $in = $(this).closest('.input-group, .form-group').find('input[type=password], input.shown-password').first();
        var show = $in.attr('type') === 'password';
        $in.attr('type', show ? 'text' : 'password').toggleClass('shown-password', show);
        $(this).find('.la').toggleClass('la-eye', !show).toggleClass('la-eye-slash', show);
    });

    // ---------------------------------------------------------------- computers

    function computerData(el) {
        var $e = $(el);
        return { container: $e.data('container'), computer: $e.data('computer'), hostname: $e.data('hostname'), mode: $e.data('mode') };
    }

    var STATUS = { denied: 1, granted: 2, authRequired: 3, authPending: 4, authDenied: 5, justRequired: 6, rateLimit: 7 };

    // Asks getucstat.json what the user may do with the computer, then opens the matching dialog.
    function openComputer(data, reset) {
        postJSON('getucstat.json', data, true).then(function (r) {
            var s = (r.ComputerStatuses || [])[0];
            if (!s) { showResult(r); return; }
            var req = { request: s.RequestId };
            switch (s.UPStatus) {
                case STATUS.granted:
                    if (reset === 'req') { postJSON('expirepassword.json', req); } else { loadModal(reset ? 'computer-reset.html' : 'computer-lpass.html', req); }
                    break;
                case STATUS.authRequired: loadModal('computer-new-auth-req.html', req).then(function ($m) { if (reset && $m) { $m.data('t', 1); } }); break;
                case STATUS.justRequired: loadModal('computer-new-just-req.html', req); break;
                case STATUS.authDenied: loadModal('computer-req-auth-status.html', req); break;
                default: showResult({ Result: false, Title: r.Title, Message: r.Message });
            }
        });
    }

    $(document).on('click', '.gplc', function (e) { e.preventDefault(); openComputer(computerData(this)); });
    $(document).on('click', '#btn-reset-pw, #btn-reset-pw-dt', function (e) {
        e.preventDefault();
        $(this).closest('.modal').modal('hide');
        openComputer(computerData(this), this.id === 'btn-reset-pw-dt' ? 'dt' : 'req');
    });
    $(document).on('click', '.acompinfo', function (e) {
        e.preventDefault();
        loadModal('computer-info.html', { c: $(this).data('container'), d: $(this).data('computer') });
    });
    $(document).on('click', '.ecompinfo', function (e) {
        e.preventDefault();
        loadModal('edevice-info.html', { c: $(this).data('container'), d: $(this).data('computer') });
    });
    // The keys come back in RecoveryInformation with their column titles (Str...). The Entra
    // answer gives one key unless asked with limit/count in the query string (data-total keys).
    $(document).on('click', '#btn-reveal-bitlocker, #btn-reveal-e-bitlocker, .btn-bitlocker-more', function (e) {
        e.preventDefault();
        var $b = $(this), entra = this.id === 'btn-reveal-e-bitlocker' || $b.hasClass('btn-bitlocker-more');
        var url = entra ? 'getbitlockerkey_entra.json' : 'getbitlockerkey.json';
        if ($b.hasClass('btn-bitlocker-more')) { url += '?limit=' + $b.data('total') + '&count=' + $b.data('total'); }
        else if (entra && $b.data('total')) { url += '?count=' + $b.data('total'); }
        postJSON(url, { c: $b.data('c'), d: $b.data('d') }, true).then(function (r) {
            if (!r.Result) { return; }
            var cols = $.grep(['RecoveryKey', 'RecoveryGuid', 'VolumeGuid', 'WhenCreated', 'WhenChanged'], function (k) { return r['Str' + k] !== undefined; });
            var $t = $('<table class="table table-sm mb-0"><thead><tr></tr></thead><tbody></tbody></table>');
            $.each(cols, function (i, k) { $('<th>').text(r['Str' + k]).appendTo($t.find('thead tr')); });
            $.each(r.RecoveryInformation || [], function (i, info) {
                var $tr = $('<tr>').appendTo($t.find('tbody'));
                $.each(cols, function (j, k) { $('<td>').toggleClass('password-font', k === 'RecoveryKey').text(info[k] || '').appendTo($tr); });
            });
            $('#cell-bitlocker').empty().append($t);
            if (r.More) { $('<a href="#" class="btn-bitlocker-more">').text(r.MoreText || r.StrMore || '').data({ c: $b.data('c'), d: $b.data('d'), total: $b.data('total') }).appendTo('#cell-bitlocker'); }
        });
    });

    // "Display passwords" fills the password columns of the selected rows.
    $(document).on('click', '#btn-cl-showpass, .btn-cl-showpass', function (e) {
        e.preventDefault();
        var $rows = selectedRows($(this).closest('.computer-list-container, main, body'));
        $rows.each(function () {
            var $row = $(this);
            postJSON('getucstat.json', computerData(this), true).then(function (r) {
                var s = (r.ComputerStatuses || [])[0];
                if (!s || s.UPStatus !== STATUS.granted) { openComputer(computerData($row)); return; }
                postJSON('getpassword.json', { request: s.RequestId }, true).then(function (p) {
                    $row.find('.pwd-col').html($('<span class="password-font">').text(p.Password || p.MessagePasswordNotSet || ''));
                    $row.find('.pwd-exp-col').text(p.Expiry || '').toggleClass('text-danger', !!p.Expired);
                });
            });
        });
    });

    $(document).on('click', '#nav-search, #btn-cl-search, .btn-cl-search', function (e) {
        e.preventDefault();
        loadModal('computer-search.html', $('#ccid').length ? { c: $('#ccid').val() } : {});
    });
    $(document).on('click', '#nav-browse', function (e) {
        e.preventDefault();
        loadModal('container-browse.html', $('#ccid').length ? { c: $('#ccid').val() } : {});
    });
    // The search box has a random name (no browser autocomplete); its text goes as "s", with the
    // description option ("sdesc"), the "limit to" container ("c") and the Entra flag.
    $(document).on('submit', '#c-search-form', function (e) {
        e.preventDefault();
        var $f = $(this), data = { s: $.trim($f.find('#search').val()) };
        if ($f.find('#search-inc-desc').is(':checked')) { data.sdesc = 1; }
        var c = $f.find('input[name=c]').val();
        if (c && c !== '0') { data.c = c; }
        if ($f.find('input[name=search-entra]').val() === '1') { data.searchEntra = 1; }
        postPage('/index.html', data);
    });
    $(document).on('click', '#c-search-form .autosuggest-item', function () { $('#search').val($(this).text()).closest('form').trigger('submit'); });
    $(document).on('click', '#btn-cl-mannot, .btn-cl-mannot', function (e) {
        e.preventDefault();
        loadModal('manage-notification.html', { c: $('#ccid').val() });
    });
    // Computer management: the results dialog queues the task for each selected computer (after
    // its confirmation form where the task has one), then polls for the results into its table.
    $(document).on('click', '.btn-cl-runtask:not(.disabled)', function (e) {
        e.preventDefault();
        var $rows = selectedRows($(this).closest('.computer-list-container, main, body'));
        var computers = $rows.map(function () { return { guid: $(this).data('computer'), container: $(this).data('container'), hostname: $(this).data('hostname') }; }).get();
        loadModal('computer-man-results.html', { type: this.id, c: $('#ccid').val(), computers: $.map(computers, function (c) { return c.guid; }) }).then(function ($modal) {
            $modal.data('computers', computers);
            if (!$modal.find('#cmr-addinp').length) { runComputerTask($modal, []); }
        });
    });
    $(document).on('submit', '#frm-compman-enq', function (e) {
        e.preventDefault();
        var $modal = $(this).closest('.modal');
        var extra = $(this).find('#cmr-addinp :input').serializeArray();
        $(this).find('#cmr-addinp').remove();
        runComputerTask($modal, extra);
    });
    $(document).on('click', '#cmr-cancel', function () { $(this).closest('.modal').modal('hide'); });

    function runComputerTask($modal, extra) {
        var type = $modal.find('#cmr-type').val(), $body = $modal.find('#cmr-table tbody');
        var computers = $modal.data('computers') || [], queued = [];
        $.each(computers, function (i, c) {
            var $status = $('<td class="cmr-status"></td>');
            $('<tr></tr>').attr('data-computer', c.guid).append($('<td></td>').text(c.hostname), $status).appendTo($body);
            post('compman-enqueue.json', extra.concat([{ name: 'type', value: type }, { name: 'container', value: c.container }, { name: 'guid', value: c.guid }]), 'json').then(function (q) {
                $status.text(q.Title || '');
                if (q.Result) { queued.push(c.guid); }
            }, function () { $status.text('Error'); });
        });
        $modal.find('#cmr-table').removeClass('loading');
        // The server answers with each computer's latest completed result of this task type.
        var tries = 0, timer = setInterval(function () {
            if (!$.contains(document, $modal[0]) || ++tries > 60) { clearInterval(timer); return; }
            if (!queued.length) { return; }
            post('compman-results.json', { type: type, computers: queued }, 'json').then(function (r) {
                $.each(r.Items || [], function (i, item) {
                    $body.find('tr[data-computer="' + item.GUID + '"] .cmr-status').text(item.Status).toggleClass('text-success', item.Result).toggleClass('text-danger', !item.Result);
                });
            });
        }, 2000);
    }

    // ---------------------------------------------------------------- selectable and sortable tables

    function selectedRows($scope) {
        return $scope.find('table.selectable tbody tr, table.computer-list tbody tr').filter(function () {
            return $(this).hasClass('selected') || $(this).find('td input[type=checkbox]:checked').length > 0;
        });
    }

    function updateSelection($scope) {
        var any = $scope.find('table.selectable tbody input[type=checkbox]:checked, table.selectable tbody tr.selected, table.computer-list tbody input.computer-select:checked').length > 0;
        $scope.find('.req-selected-computer, .req-selected-user').toggleClass('disabled', !any).prop('disabled', !any);
    }

    $(document).on('change', '.select-all', function () {
        var $t = $(this).closest('table');
        $t.find('tbody input[type=checkbox]:not(:disabled)').prop('checked', this.checked);
        $t.find('tbody tr').toggleClass('selected', this.checked);
        updateSelection($t.closest('.modal, main, .page-container, body'));
    });

    $(document).on('click', 'table.selectable tbody tr, table.computer-list tbody tr', function (e) {
        if ($(e.target).closest('a, button, label, select, .dropdown').length) { return; }
        var $cb = $(this).find('td input[type=checkbox], td input[type=radio]').first();
        if (!$(e.target).is('input')) { $cb.prop('checked', !$cb.prop('checked')).trigger('change'); }
        if ($cb.is('[type=radio]')) { $(this).siblings().removeClass('selected'); }
        $(this).toggleClass('selected', $cb.length ? $cb.prop('checked') : !$(this).hasClass('selected'));
        updateSelection($(this).closest('.modal, main, .page-container, body'));
    });

    $(document).on('click', 'table.sortable .sort-header', function (e) {
        e.preventDefault();
        var $a = $(this), idx = parseInt($a.data('index'), 10), $t = $a.closest('table');
        var asc = !$a.hasClass('asc');
        $t.find('.sort-header').removeClass('asc desc');
        $a.addClass(asc ? 'asc' : 'desc');
        var $body = $t.children('tbody').first();
        var rows = $body.children('tr').not('.row-empty').get();
        rows.sort(function (x, y) {
            var a = $.trim($(x).children().eq(idx).text()), b = $.trim($(y).children().eq(idx).text());
            var na = parseFloat(a), nb = parseFloat(b);
            var c = (!isNaN(na) && !isNaN(nb) && String(na) === a && String(nb) === b) ? na - nb : a.localeCompare(b, undefined, { numeric: true, sensitivity: 'base' });
            return asc ? c : -c;
        });
        $body.append(rows);
    });

    // ---------------------------------------------------------------- pagination

    $(document).on('click', '.pagination a.page-link[data-start]', function (e) {
        var $a = $(this), href = $a.attr('href') || '#';
        var params = { start: $a.data('start'), limit: $a.closest('nav').data('limit') };
        var $src = $a.closest('.ajax-src');
        if ($a.closest('#report-results').length) {
            e.preventDefault();
            loadReport(params.limit ? params : { start: params.start });
        } else if ($src.length && !$src.is('.modal')) {
            e.preventDefault();
            loadInto($src, $src.data('src'), $.extend({}, $src.data('params'), params));
        } else if ($src.is('.modal')) {
            e.preventDefault();
            $src.modal('hide');
            loadModal($src.data('src'), $.extend({}, $src.data('params'), params));
        } else if ($a.closest('#computer-list').length && href.charAt(0) === '#') {
            e.preventDefault();
            // Search results page with the search they show (the refine form's fields).
            var list = $('#srf-search').length ? { s: $('#srf-search').val(), sdesc: $('#srf-search-inc-desc').is(':checked') ? 1 : 0, c: $('.search-refine-form [name=c]').val() } : { c: $('#ccid').val() };
            loadInto($('#computer-list'), 'container-computers.html', $.extend(list, params));
        } else if (href.charAt(0) === '#') {
            e.preventDefault();
            var q = new URLSearchParams(location.search);
            q.set('start', params.start);
            if (params.limit) { q.set('limit', params.limit); }
            location.search = q.toString();
        }
    });

    // ---------------------------------------------------------------- tree views

    $(document).on('click', '.treeview .opener', function (e) {
        e.preventDefault();
        var $li = $(this).closest('li');
        if ($li.hasClass('open')) { $li.removeClass('open'); return; }
        var $tree = $li.closest('.treeview');
        if ($li.children('ul').length || !$tree.hasClass('dynamic-expand')) { $li.addClass('open'); return; }
        var id = $li.children('a').data('id');
        post('expand-container.html', { c: id }, 'html').then(function (html) {
            var $ul = $($.parseHTML(html)).filter('ul').add($($.parseHTML(html)).find('ul').first()).first();
            if ($ul.length && $ul.children().length) { $li.append($ul).addClass('open'); }
            else { $li.addClass('empty'); }
        }, failed);
    });

    $(document).on('click', '.treeview a[data-id]', function (e) {
        e.preventDefault();
        var $a = $(this), $tree = $a.closest('.treeview');
        if ($tree.hasClass('focus-select') && !$a.hasClass('focus')) {
            $tree.find('a.focus').removeClass('focus');
            $a.addClass('focus');
            $tree.trigger('treeview:focus', [$a]);
            return;
        }
        $tree.find('a.active').removeClass('active');
        $a.addClass('active focus');
        $tree.trigger('treeview:select', [$a]);
        if ($tree.hasClass('submit-on-select')) { $a.closest('form').find(':submit').first().click(); }
    });

    // The browse dialog opens the chosen container's computer list, or (select mode, m=1) writes
    // its id and path into the fields a .launch-container-select button names.
    var containerSelect = null;
    $(document).on('click', '.launch-container-select', function (e) {
        e.preventDefault();
        containerSelect = { id: $(this).data('idtarget'), dn: $(this).data('dntarget') };
        loadModal('container-browse.html', { c: $(this).data('c'), m: 1 }).then(function ($m) { $m.on('hidden.bs.modal', function () { containerSelect = null; }); });
    });
    $(document).on('click', '#ss-search-limit-clear', function (e) { e.preventDefault(); $('#ss-search-limit-id').val(0); $('#ss-search-limit').val(''); });
    $(document).on('click', '#ctv-submit', function (e) {
        e.preventDefault();
        var $a = $('#ctvm-tree a.focus').last();
        if (!$a.length) { $a = $('#ctvm-tree a.active').last(); }
        if (!$a.length) { return; }
        if (containerSelect) {
            var sel = containerSelect;
            $(sel.id).val($a.data('id'));
            $(sel.dn).val($a.closest('[data-dn]').data('dn') || $a.attr('title') || $.trim($a.text()));
            $a.closest('.modal').modal('hide');
            if (sel.report) { loadReport({ did: $a.data('id'), start: 0 }); }
            return;
        }
        openContainer($a.data('id'));
    });
    $(document).on('treeview:select', '#ctvm-tree', function () { $('#ctv-submit').click(); });

    // The permissions tree loads the users of the chosen container beside it.
    $(document).on('treeview:focus treeview:select', '.treeview-container .treeview, .treeview-container.treeview', function (e, $a) {
        var $users = $('.user-container').first();
        if ($users.length) { loadInto($users, 'container-users.html', { c: $a.data('id') }); }
    });

    // Permissions section: add and remove rows of the container's table, save, rename, snapshots.
    $(document).on('click', '#btn-perm-add-user', function (e) { e.preventDefault(); loadModal('add-user-to-perm.html', {}); });
    $(document).on('submit', '#frm-mautp', function (e) {
        e.preventDefault();
        var $f = $(this), id = $f.find('#add-user-perm-userid').val(), $body = $('#user-table-container table tbody').first();
        if (!id) { showResult({ Result: false, Title: $f.data('sm-invalid-t'), Message: $f.data('sm-invalid-m') }); return; }
        if ($body.find('tr[data-id="' + id + '"]').length) { showResult({ Result: false, Title: $f.data('sm-exists-t'), Message: $f.data('sm-exists-m') }); return; }
        var group = String($f.find('#add-user-perm-isgroup').val()).toLowerCase() === 'true' ? 1 : 0;
        post('add-blank-to-perm.html', { userid: id, username: $f.find('#add-user-perm-input').val(), group: group }, 'html').then(function (html) {
            $body.find('tr.row-empty').remove();
            $body.append(html);
            $('#user-table-container .table-overlay').remove();
            $f.closest('.modal').modal('hide');
        }, failed);
    });
    $(document).on('change', '#user-table-container .select-user, #user-table-container .select-all', function () {
        $('#btn-perm-remove-user').prop('disabled', !$('#user-table-container .select-user:checked').length);
    });
    $(document).on('click', '#btn-perm-remove-user', function (e) {
        e.preventDefault();
        $('#user-table-container .select-user:checked').closest('tr').remove();
        $(this).prop('disabled', true);
    });
    $(document).on('click', '#btn-save-permissions', function (e) { e.preventDefault(); loadModal('save-permissions.html', {}); });
    $(document).on('click', '#ou-rename:not(.disabled)', function (e) { e.preventDefault(); loadModal('rename-container.html', { c: $('#containerid').val() }); });
    $(document).on('click', '#manage-perm-snapshots', function (e) { e.preventDefault(); loadModal('permission-snapshots.html', {}); });
    $(document).on('click', '.snapshot-restore, .snapshot-delete', function (e) {
        e.preventDefault();
        $(this).closest('.modal').modal('hide');
        loadModal('permission-snapshot-conf.html', { id: $(this).data('id'), mode: $(this).hasClass('snapshot-delete') ? 1 : 0 });
    });

    // ---------------------------------------------------------------- auto-suggest

    var suggestTimer = null;
    $(document).on('input', '.autosuggest-ajax input[type=text]', function () {
        var $in = $(this), $box = $in.closest('.autosuggest-ajax'), $list = $box.find('.autosuggest-list');
        var min = parseInt($box.data('minchars'), 10) || 2, term = $.trim($in.val());
        clearTimeout(suggestTimer);
        if (term.length < min) { $list.removeClass('show'); return; }
        suggestTimer = setTimeout(function () {
            $list.addClass('show busy');
            post($box.data('source'), { s: term }, 'json').then(function (r) {
                var items = r.Users || r.Computers || r.Devices || r.Results || [];
                var $res = $list.find('.results').empty();
                $.each(items, function (i, it) {
                    var label = (it.Domain ? it.Domain + '\\' : '') + (it.Name || it.DisplayName || '') + (it.Container ? ' (' + it.Container + ')' : '');
                    $('<div class="autosuggest-item"></div>').text(label).data('item', it).appendTo($res);
                });
                $list.toggleClass('show', items.length > 0);
            }, failed).always(function () { $list.removeClass('busy'); });
        }, 300);
    });

    // Fields filled from the chosen item, by the id of the input it belongs to.
    var suggestFields = {
        'aas-unman': { 'num-username': 'Name', 'num-domain': 'Domain', 'num-guid': 'Guid', 'num-source': 'Source' },
        'add-user-perm': { 'add-user-perm-userid': 'UserID', 'add-user-perm-isgroup': 'IsGroup' },
        'self-serv-auth': { 'self-serv-auth-userid': 'UserID' }
    };

    $(document).on('click', '.autosuggest-item', function () {
        var $item = $(this), $box = $item.closest('.autosuggest'), it = $item.data('item');
        var $in = $box.find('input[type=text]').first();
        $in.val(it ? (it.Name || it.DisplayName || $item.text()) : $item.text());
        $box.find('.autosuggest-list').removeClass('show');
        if (it) {
            var $form = $box.closest('form');
            $.each(suggestFields, function (prefix, map) {
                if (($in.attr('id') || '').indexOf(prefix) !== 0) { return; }
                $.each(map, function (field, key) { if (it[key] !== undefined) { $form.find('#' + field + ', [name="' + field + '"]').val(String(it[key])); } });
            });
            if (it.GUID) { $form.find('input[type=hidden][name$="-computer"], input[type=hidden][name$="-guid"]').not('#self-serv-computer-table input').val(it.GUID); }
            $in.trigger('autosuggest:select', [it]);
        }
    });

    // Static lists filter their own items.
    $(document).on('input focus', '.autosuggest-static input[type=text]', function () {
        var term = $.trim($(this).val()).toLowerCase(), $box = $(this).closest('.autosuggest');
        var $items = $box.find('.autosuggest-item');
        $items.each(function () { $(this).toggle(!term || $(this).text().toLowerCase().indexOf(term) >= 0); });
        $box.find('.autosuggest-list').toggleClass('show', term.length > 0 && $items.filter(':visible').length > 0);
    });

    $(document).on('click', function (e) {
        if (!$(e.target).closest('.autosuggest').length) { $('.autosuggest-list.show').removeClass('show'); }
    });

    // ---------------------------------------------------------------- help topics

    $(document).on('click', '.click-help', function (e) {
        e.preventDefault();
        loadModal('help-modal.html', { topic: $(this).data('topic') });
    });

    // ---------------------------------------------------------------- settings

    var settingsTargets = { site: 'save-site-config.json', host: 'save-host-config.json', email: 'save-email-config.json' };

    $(document).on('submit', '#settings-form', function (e) {
        var source = $(this).data('source');
        if (source === 'lapsdebug') {
            e.preventDefault();
            // SectionLAPSDebug_Scan reads ldebug-dn, -username and -password; its answer fills #ldbg-output.
            loadInto($('#ldbg-output').removeClass('empty'), 'config-lapsdebug-scan.html', { 'ldebug-dn': $('#ldbg-dn').val(), 'ldebug-username': $('#ldbg-un').val(), 'ldebug-password': $('#ldbg-pw').val() });
            return;
        }
        if (!settingsTargets[source]) { return; }
        e.preventDefault();
        postJSON(settingsTargets[source], $(this).serializeArray());
    });

    $(document).on('click', '#ems-test-email', function (e) { e.preventDefault(); loadModal('s-smtp-test-email.html', {}); });
    $(document).on('click', '#ss-pass-cache-now', function (e) { e.preventDefault(); postJSON('trigger-password-cache.json', {}); });
    // Active Directory: the service's own LAPS account fields follow their "enable" checkbox.
    $(document).on('change', '#ss-ad-lapsu-enabled', function () {
        $('#fg-ad-lapsu, #fg-ad-lapsp').toggleClass('disabled', !this.checked).find('input').prop('disabled', !this.checked);
    });
    // The e-mail section switches its service when reloaded with "service" (SectionEmail).
    $(document).on('change', '.tab-radio-control[name=ems-service]', function () {
        loadInto($('#settings-ajax-container'), 'config-email.html', { service: this.value });
    });
    $(document).on('click', '#ems-clear', function (e) {
        e.preventDefault();
        postJSON('save-email-config.json', { emsclear: 1 }).then(function (r) { if (r.Result) { refreshPage(); } });
    });
    $(document).on('click', '#ldbg-submit', function (e) { e.preventDefault(); $(this).closest('form').trigger('submit'); });

    // Entra tenants (site settings): each card's buttons carry the tenant id, -1 for a new one.
    var entraModals = {
        'ss-entra-config-new': 'entra-config-tenant-config-modal.html', 'ss-entra-config-edit': 'entra-config-tenant-config-modal.html',
        'ss-entra-groups': 'entra-config-group-select-modal.html', 'ss-entra-delete': 'entra-config-tenant-delete-modal.html'
    };
    $.each(entraModals, function (cls, url) {
        $(document).on('click', '.' + cls, function (e) { e.preventDefault(); loadModal(url, { tid: this.value }); });
    });
    // The group list reloads by the tenant's database id; saving names the groups by the tenant's
    // virtual container id (EntraGroup.EnableGroups), ticked ones enabled, the others disabled.
    function entraGroupList($m, extra) {
        return loadInto($m.find('.modal-body-inner'), 'entra-config-group-select-list.html',
            $.extend({ tid: $m.find('#tenant-db-id').val(), search: $m.find('#entra-group-search').val() || '' }, extra));
    }
    $(document).on('submit', '#frm-entra-conf-groups', function (e) { e.preventDefault(); entraGroupList($(this).closest('.modal'), { start: 0 }); });
    $(document).on('change', '#frm-entra-conf-groups tbody input[type=checkbox], #frm-entra-conf-groups .select-all', function () {
        $('#entgrp-save').prop('disabled', false).removeClass('disabled');
    });
    $(document).on('click', '#entgrp-save', function (e) {
        e.preventDefault();
        var $m = $(this).closest('.modal'), data = { tid: $m.find('#tenant-vc-id').val(), groupsenable: [], groupsdisable: [] };
        $m.find('tbody input[type=checkbox]').each(function () { (this.checked ? data.groupsenable : data.groupsdisable).push(this.value); });
        postJSON('save-entra-tenant-groups.json', data).then(function (r) { if (r.Result) { $m.modal('hide'); } });
    });
    // Refresh asks the tenant's groups from Graph, then polls with status=1 until done.
    $(document).on('click', '#tenant-group-refresh', function (e) {
        e.preventDefault();
        var $m = $(this).closest('.modal'), tid = $m.find('#tenant-db-id').val();
        $m.find('.modal-body-inner').addClass('loading');
        (function poll(status) {
            post('entra-group-refresh.json', { tid: tid, status: status }, 'json').then(function (r) {
                if (!r.Result) { $m.find('.modal-body-inner').removeClass('loading'); showResult(r); return; }
                if (r.Running && !r.Completed) { setTimeout(function () { poll(1); }, 1000); return; }
                entraGroupList($m, { start: 0 });
            }, failed);
        }(0));
    });

    // SAML (site settings): the service's own settings, its identity providers and e-mail rules.
    $(document).on('click', '#saml-conf-enable-saml', function (e) { e.preventDefault(); loadModal('saml-configuration.html', {}); });
    $(document).on('click', '#saml-conf-idp-email', function (e) { e.preventDefault(); loadModal('saml-idp-emailrules-modal.html', {}); });
    $(document).on('click', '#saml-conf-idp-config', function (e) {
        e.preventDefault();
        loadModal('saml-idp-list-modal.html', {}).then(function ($m) { idpList($m, {}); });
    });
    // The list of identity providers (saml-idp-list-control.html) fills #idplist; one opens again by its id.
    function idpList($m, data, openId) {
        return loadInto($m.find('#idplist'), 'saml-idp-list-control.html', data).then(function ($l) {
            var $open = openId ? $l.find('input.idp-id').filter(function () { return this.value === openId; }).closest('.collapse') : $l.find('.collapse').last();
            if (data.includenew || openId) { $open.addClass('show'); }
        });
    }
    function idpItem(el) { return $(el).closest('.collapse'); }
    function idpField($i, name) { return $i.find('[name="' + name + '"]').val() || ''; }
    $(document).on('click', '#btn-insert-idp', function (e) { e.preventDefault(); idpList($(this).closest('.modal'), { includenew: 1 }); });
    $(document).on('click', '.idp-metadata-refresh', function (e) {
        e.preventDefault();
        var $i = idpItem(this), $m = $i.closest('.modal');
        postJSON('read-saml-metadata.json', { metadataurl: idpField($i, 'idp-metadata'), id: idpField($i, 'idp-id'), name: idpField($i, 'idp-name'), desc: idpField($i, 'idp-desc') }).then(function (r) {
            if (r.Result) { idpList($m, {}, r.ID); }
        });
    });
    $(document).on('click', '.idp-save', function (e) {
        e.preventDefault();
        var $i = idpItem(this), $m = $i.closest('.modal');
        postJSON('save-saml-idp-changes.json', $i).then(function (r) { if (r.Result) { idpList($m, {}, idpField($i, 'idp-id')); } });
    });
    $(document).on('click', '.idp-remove', function (e) {
        e.preventDefault();
        var $i = idpItem(this), $m = $i.closest('.modal'), id = idpField($i, 'idp-id');
        if (!id) { $i.closest('.idpitem').remove(); return; }
        postJSON('delete-saml-idp.json', { idpid: id }).then(function (r) { if (r.Result) { idpList($m, {}); } });
    });
    // A certificate pasted by hand is checked by verify-public-key.json and listed as idp-cert[].
    $(document).on('click', '.idp-certlist-newbtn', function (e) { e.preventDefault(); $(this).closest('.idp-certlist-add').find('.idp-certlist-atbc').toggleClass('show d-block'); });
    $(document).on('click', '.idp-certlist-new-cancel', function (e) { e.preventDefault(); $(this).closest('.idp-certlist-atbc').removeClass('show d-block').find('textarea').val(''); });
    $(document).on('click', '.idp-certlist-new-submit', function (e) {
        e.preventDefault();
        var $box = $(this).closest('.idp-certlist-atbc'), $list = $(this).closest('.collapse').find('.idp-certlist tbody').first();
        postJSON('verify-public-key.json', { pem: $box.find('textarea').val() }, true).then(function (r) {
            if (!r.Result) { return; }
            var $r = $('<tr><td class="col-cert"><input type="hidden" name="idp-cert[]"><span></span></td><td class="col-expiry"></td><td class="col-remove"><button type="button" class="idp-cert-remove btn btn-link"><i class="la la-trash"></i></button></td></tr>');
            $r.find('input').val(r.VerifiedPublicKey); $r.find('span').text(r.Thumbprint); $r.children().eq(1).text(r.ExpiryDate || '');
            $list.find('tr.row-empty').remove(); $list.append($r);
            $box.removeClass('show d-block').find('textarea').val('');
        });
    });
    $(document).on('click', '.idp-cert-remove', function (e) { e.preventDefault(); $(this).closest('tr').remove(); });
    // The service's signing certificate: chosen in saml-config-select-cert.html, then loaded by
    // saml-configuration.html from saml-conf-cstore and saml-conf-tprint.
    $(document).on('click', '#saml-conf-server-cert-browse', function (e) {
        e.preventDefault();
        loadModal('saml-config-select-cert.html', { selectedcert: $('#saml-conf-server-cert').data('thumbprint') || '' });
    });
    $(document).on('click', '#saml-cert-showall', function (e) {
        e.preventDefault();
        var $m = $(this).closest('.modal');
        $m.modal('hide');
        loadModal('saml-config-select-cert.html', { skipsncheck: 1 });
    });
    $(document).on('click', '#modal-saml-config-select-cert #btn-confirm-save-perm', function (e) {
        e.preventDefault();
        var $c = $(this).closest('.modal').find('input[name=saml-cert-select]:checked');
        if (!$c.length) { return; }
        $('.modal').modal('hide');
        loadModal('saml-configuration.html', { 'saml-conf-cstore': $c.data('store'), 'saml-conf-tprint': $c.data('thumb') });
    });
    // E-mail rules: a new rule is a copy of the hidden template row with its fields enabled.
    $(document).on('click', '#saml-conf-emt-add', function (e) {
        e.preventDefault();
        var $t = $('#saml-conf-emt-row-template');
        $t.clone().removeAttr('id').removeClass('d-none').find('input, select').prop('disabled', false).end().appendTo($t.parent());
    });
    $(document).on('click', '.saml-conf-emt-del', function (e) { e.preventDefault(); $(this).closest('tr').remove(); });
    // With several identity providers the SAML sign-in form's idpmode names the dialog that picks
    // one (1: the list, 2: an e-mail address); the dialog's form posts saml and idpmode again with
    // idpid or idpemail.
    var idpDialogs = { 1: 'saml-idp-select-modal.html', 2: 'saml-idp-email-modal.html' };
    $(document).on('submit', '#si-saml', function (e) {
        var url = idpDialogs[$(this).find('[name=idpmode]').val()];
        if (!url) { return; }
        e.preventDefault();
        loadModal(url, {});
    });
    // Choosing an identity provider at sign-in posts its id with the selector's form.
    $(document).on('click', '.idpselector-item', function (e) {
        e.preventDefault();
        var $f = $(this).closest('form');
        $('<input type="hidden" name="idpid">').val(this.value).appendTo($f);
        $f[0].submit();
    });

    // Users and groups: row menus act on their row, toolbar buttons on the ticked users.
    var userModals = {
        'site': 's-user-edit.html', 'ratelimit': 's-user-ratelimit.html', 'selfserv': 's-user-selfserv.html',
        'disable-tfa': 's-user-disable-tfa.html', 'enable-aeb': 's-user-enable-aeb.html', 'disable-aeb': 's-user-disable-aeb.html'
    };
    $.each(userModals, function (key, url) {
        $(document).on('click', '.btn-edit-user-' + key + ', .btn-edit-selected-user-' + key + ', #btn-edit-user-' + key, function (e) {
            e.preventDefault();
            if ($(this).hasClass('disabled')) { return; }
            var $row = $(this).closest('tr');
            var u = $row.find('.user-select').val() || $('.user-select:checked').first().val();
            loadModal(url, { u: u });
        });
    });
    // Self-service: a chosen computer becomes a row whose fields UserSelfServiceSave reads by the
    // row's key (self-serv-id[] and self-serv-comps-KEY-guid/-container/-just/-auth).
    var selfServNew = 0;
    $(document).on('autosuggest:select', '#self-serv-aas-input', function (e, it) {
        var key = 'n' + (++selfServNew), $t = $('#self-serv-computer-table tbody');
        $t.find('tr.row-empty').remove();
        var $r = $('<tr><td></td><td class="text-center"><input type="checkbox" value="1"></td><td class="text-center"><input type="checkbox" value="1"></td>' +
            '<td class="text-right"><input type="hidden"><input type="hidden"><input type="hidden"><button type="button" class="btn btn-link btn-self-serv-remove-comp"><i class="la la-trash-alt"></i></button></td></tr>');
        $r.children().eq(0).text(it.Name || '');
        $r.find('input[type=checkbox]').eq(0).attr('name', 'self-serv-comps-' + key + '-just');
        $r.find('input[type=checkbox]').eq(1).attr('name', 'self-serv-comps-' + key + '-auth');
        var $h = $r.find('input[type=hidden]');
        $h.eq(0).attr('name', 'self-serv-id[]').val(key);
        $h.eq(1).attr('name', 'self-serv-comps-' + key + '-guid').val(it.GUID);
        $h.eq(2).attr('name', 'self-serv-comps-' + key + '-container').val(it.Container);
        $t.append($r);
        $(this).val('');
    });
    $(document).on('click', '.btn-self-serv-remove-comp', function (e) { e.preventDefault(); $(this).closest('tr').remove(); });
    $(document).on('click', '#self-serv-entra-device-sub', function (e) {
        e.preventDefault();
        postJSON('find-entra-self-service-device.json', { s: $('#self-serv-entra-device-search').val() }, true).then(function (r) {
            var $t = $('#self-serv-entra-device-list tbody');
            $.each(r.Devices || [], function (i, d) {
                var v = d.TenantID + '|' + d.ID + '|' + d.DisplayName;
                if ($t.find('input').filter(function () { return this.value === v; }).length) { return; }
                var $r = $('<tr><td></td><td></td><td class="text-center"><input type="checkbox" name="self-serv-entra-device[]" checked></td>' +
                    '<td class="text-center"><input type="checkbox" name="self-serv-entra-device-just[]"></td><td class="text-center"><input type="checkbox" name="self-serv-entra-device-auth[]"></td></tr>');
                $r.children().eq(0).text(d.DisplayName); $r.children().eq(1).text(d.ID);
                $r.find('input').val(v);
                $t.append($r);
            });
        });
    });

    // Rate limits: a limit's fields are enabled only while its checkbox is ticked.
    $(document).on('change', '#erl-maxrequests-enabled, #erl-maxresets-enabled', function () {
        $(this).closest('.tab-pane').find('input, select').not(this).prop('disabled', !this.checked);
    });
    // The user list searches and pages through config-usersandgroups.html ("search").
    function userSearch(term) { loadInto($('#settings-ajax-container'), 'config-usersandgroups.html', term ? { search: term } : {}); }
    $(document).on('click', '#user-controls-search', function (e) { e.preventDefault(); userSearch($('#user-search').val()); });
    $(document).on('click', '#user-controls-search-clear', function (e) { e.preventDefault(); userSearch(''); });
    $(document).on('keydown', '#user-search', function (e) { if (e.key === 'Enter') { e.preventDefault(); userSearch($(this).val()); } });
    $(document).on('click', '.btn-del-user:not(.disabled), #btn-del-user', function (e) {
        e.preventDefault();
        loadModal('s-user-remove.html', { u: $('.user-select:checked').map(function () { return this.value; }).get() });
    });
    $(document).on('click', '#btn-new-user, .btn-new-user', function (e) { e.preventDefault(); loadModal('s-user-new.html', {}); });
    $(document).on('click', '#btn-refresh-selected-group, .btn-refresh-selected-group, .btn-refresh-group', function (e) {
        e.preventDefault();
        var g = $(this).data('value') || $(this).closest('tr').find('.user-select').val();
        postJSON('refreshgroups.json', { g: g, id: g }).then(function (r) { if (r.Result) { refreshPage(); } });
    });
    $(document).on('change', '.user-select', function () { updateSelection($(this).closest('main, .page-container, body')); });

    // ---------------------------------------------------------------- authorisation

    function checkedValues($scope) {
        return $scope.find('tbody input[type=checkbox]:checked:not(.select-all)').map(function () { return this.value; }).get();
    }
    $(document).on('click', '#btn-reqauth-authorise', function (e) {
        e.preventDefault();
        loadModal('computer-req-auth.html', { request: checkedValues($(this).closest('.tab-pane, main, body')) });
    });
    $(document).on('click', '#btn-reqauth-cancel', function (e) {
        e.preventDefault();
        loadModal('computer-req-auth-canc.html', { requests: checkedValues($(this).closest('.tab-pane, main, body')) });
    });
    // The my / pending / history tabs load their list into #tabmain-authorisation; its filter
    // form and page links reload the same list.
    $(document).on('click', '#tabcon-authorisation a[id^="authr-tab-"]', function (e) {
        e.preventDefault();
        var section = this.id.replace('authr-tab-', '');
        $('#tabcon-authorisation .nav-link').removeClass('active');
        $(this).addClass('active');
        loadInto($('#tabmain-authorisation').attr('data-section', section), 'auth-list-' + section + '.html', {});
    });
    $(document).on('submit', '#tabmain-authorisation form', function (e) {
        e.preventDefault();
        var $m = $('#tabmain-authorisation');
        loadInto($m, 'auth-list-' + $m.attr('data-section') + '.html', { filter: $(this).find('[name=filter]').val() });
    });
    $(document).on('click', '.auth-view-status', function (e) { e.preventDefault(); loadModal('computer-req-auth-status.html', { requestid: $(this).data('id') }); });
    $(document).on('click', '.auth-req-justification', function (e) { e.preventDefault(); loadModal('computer-req-auth-just.html', { request: $(this).data('id') }); });
    $(document).on('click', '.auth-req-item', function (e) { e.preventDefault(); loadModal('computer-req-auth.html', { request: [$(this).data('id')] }); });

    // ---------------------------------------------------------------- history and reports

    // Action filter menus: ticking an entry keeps the menu open; "all" and "none" set every box.
    $(document).on('click', '.dropdown-checkbox', function (e) {
        e.stopPropagation();
        if (!$(e.target).is('input')) { e.preventDefault(); var $c = $(this).find('input[type=checkbox]'); $c.prop('checked', !$c.prop('checked')); }
    });
    $(document).on('click', '.dropdown-checkbox-toggle', function (e) {
        e.preventDefault();
        e.stopPropagation();
        $(this).closest('.dropdown-menu').find('input[type=checkbox]').prop('checked', $(this).hasClass('dd-all'));
    });

    // Reports: the menu form picks report, container ("did"), sort and paging; the results are
    // loaded from report-loader.html into #report-results.
    function reportData(extra) {
        var $f = $('#frm-comprep-change-domain');
        var data = $f.serializeArray();
        data.push({ name: 'sort', value: $('#comprep-sort').val() || 0 });
        data.push({ name: 'asc', value: $('#comprep-sort-asc').val() || 1 });
        $.each(extra || {}, function (k, v) { data = $.grep(data, function (p) { return p.name !== k; }); data.push({ name: k, value: v }); });
        return data;
    }
    function loadReport(extra) { return loadInto($('#report-results'), 'report-loader.html', reportData(extra)); }
    $(document).on('click', '#report-results .comprep-submit', function (e) { e.preventDefault(); loadReport({ start: 0 }); });
    $(document).on('submit', '#frm-comprep-change-domain', function (e) { e.preventDefault(); loadReport({ start: 0 }); });
    $(document).on('click', '#comprep-report-type', function (e) { e.preventDefault(); loadModal('select-report.html', { report: $('#comprep-report-id').val() }); });
    $(document).on('click', '#select-report-submit', function (e) {
        e.preventDefault();
        var id = $(this).closest('.modal').find('[name=select-report-id]:checked').val();
        $(this).closest('.modal').modal('hide');
        if (id) { loadReport({ report: id, start: 0 }); }
    });
    $(document).on('click', '#comprep-container-name', function (e) {
        e.preventDefault();
        containerSelect = { id: '#comprep-container-id', dn: '#comprep-container-dn', report: true };
        loadModal('container-browse.html', { c: $('#comprep-container-id').val(), m: 1 }).then(function ($m) { $m.on('hidden.bs.modal', function () { containerSelect = null; }); });
    });

    // ---------------------------------------------------------------- widgets

    function init(scope) {
        var $s = $(scope || document);

        $s.find('.qr-code-container[data-key]').addBack('.qr-code-container[data-key]').each(function () {
            if (typeof qrcode !== 'function' || $(this).children().length) { return; }
            var qr = qrcode(0, 'M');
            qr.addData(String($(this).data('key')));
            qr.make();
            $(this).html(qr.createImgTag(4, 8));
        });

        if ($.fn.datetimepicker) {
            $s.find('input.dtpdatetime, input[data-maxdate]').each(function () {
                var $i = $(this), opts = { format: 'Y/m/d H:i', step: 15, minDate: 0 };
                // data-maxdate is the epoch plus the allowed days: the picker's relative form, marked by a leading '+'.
                if ($i.data('maxdate')) { opts.maxDate = '+' + $i.data('maxdate'); }
                if ($i.hasClass('dtpdatetime')) { opts.format = 'Y-m-d\\TH:i'; delete opts.minDate; }
                if ($i.data('lang')) { $.datetimepicker.setLocale(String($i.data('lang')).substr(0, 2)); }
                $i.attr('type', 'text').datetimepicker(opts);
            });
        }

        if (typeof ClipboardJS === 'function') {
            $s.find('.copy-to-clip').each(function () {
                if ($(this).data('clip')) { return; }
                var modal = $(this).closest('.modal')[0];
                var clip = new ClipboardJS(this, modal ? { container: modal } : {});
                clip.on('success', function (ev) { $(ev.trigger).addClass('copied'); setTimeout(function () { $(ev.trigger).removeClass('copied'); }, 1500); ev.clearSelection(); });
                $(this).data('clip', clip);
            }).on('click', function (e) { e.preventDefault(); });
        }

        if ($.fn.tooltip) { $s.find('[data-toggle=tooltip]').tooltip(); }

        $s.find('.screen-overlay.auto-launch').addBack('.screen-overlay.auto-launch').each(function () { openOverlay($(this)); });
        // SAML hand-over pages post (or get) their form at once.
        $s.find('form.autosubmit').addBack('form.autosubmit').first().each(function () { this.submit(); });
        $s.find('#clpw-tz').val(new Date().getTimezoneOffset());

        // Blocks that refresh themselves after data-start seconds from data-source.
        $s.find('.auto-page-refresh[data-start]').each(function () {
            var $b = $(this), secs = parseInt($b.data('start'), 10);
            if (!secs) { return; }
            setTimeout(function () {
                var src = $b.data('source');
                if (src) { loadInto($b.closest('.ajax-src').length ? $b.closest('.ajax-src') : $b.parent(), src, {}); } else { location.reload(); }
            }, secs * 1000);
        });

        // Dialogs the server marks to open at once (also when the whole page carries one).
        $s.find('.modal.autoshow').addBack('.modal.autoshow').each(function () {
            if (!$(this).parent().is('body')) { $('body').append(this); }
            $(this).modal('show');
        });
    }

    $(function () {
        init(document);
        if (String($('body').data('update-available')) === '1') { loadModal('update-available-notification.html', {}); }
        $('form#login-form #siusername').focus();
    });

    window.overlaps = { post: post, postJSON: postJSON, loadModal: loadModal, loadInto: loadInto, showResult: showResult };
}(jQuery));
