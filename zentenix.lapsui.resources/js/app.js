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
        'modal-comp-man-results': 'compman-enqueue.json',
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
        'modal-entra-tenant-group-select-conf': 'save-entra-tenant-groups.json',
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

    function modalTarget($modal, btn) { return (btn && buttonTargets[btn.id]) || modalTargets[$modal.attr('id')]; }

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
        if (btn && btn.name) { data.push({ name: btn.name, value: '1' }); }
        if (btn && btn.id === 'btn-conf-auth-req') { data.push({ name: 'action', value: 'auth' }); }
        if (btn && btn.id === 'btn-conf-deny-req') { data.push({ name: 'action', value: 'deny' }); }
        if ($form.find('#clpw-date').length) {
            data.push({ name: 'datetime', value: $form.find('#clpw-date').val() });
            data.push({ name: 'timezone', value: new Date().getTimezoneOffset() });
        }
        if (target === 'request-auth.json') {
            data.push({ name: 'j', value: $form.find('textarea').val() || '' });
            data.push({ name: 't', value: $form.find('[name=m]').val() || '0' });
        }
        if (target === 'record-justification.json') { data.push({ name: 'j', value: $form.find('textarea').val() || '' }); }
        postJSON(target, data).then(function (r) {
            if (!r.Result) { return; }
            $modal.modal('hide');
            if (target === 'record-justification.json') { loadModal('computer-lpass.html', { request: $form.find('[name=request]').val() }); }
            else if (/^(save-|delete-|create-|restore-|change-|rename-|tfa-|cancel-|update-)/.test(target)) { refreshPage(); }
        });
    });

    // A section loaded by ajax reloads itself; otherwise the page reloads.
    function refreshPage() {
        var $c = $('#settings-ajax-container');
        if ($c.length && $c.data('src')) { loadInto($c, $c.data('src'), $c.data('params')); }
        else { location.reload(); }
    }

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
        post(url, tfaData($(this)), 'json').then(function (r) {
            if (r.Result) { location.href = '/index.html'; } else { showResult(r); }
        }, failed);
    });

    $(document).on('click', '#si-tfa-cancel', function () {
        post('tfa-cancel.json', {}, 'json').always(function () { location.reload(); });
    });

    // Six one-digit boxes: typing moves on, backspace moves back, a pasted code fills them all.
    $(document).on('input', '.tfa-group input', function () {
        var $i = $(this), v = $i.val().replace(/\D/g, '');
        if (v.length > 1) {
            var $all = $i.closest('.tfa-group').find('input');
            $all.slice($all.index($i)).each(function (n) { $(this).val(v.charAt(n)); });
            v = v.charAt(0);
        }
        $i.val(v);
        if (v) { $i.nextAll('input').first().focus(); }
        var $g = $i.closest('.tfa-group');
        if ($g.find('input').filter(function () { return !this.value; }).length === 0) { $g.closest('form').submit(); }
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
                case STATUS.granted: loadModal(reset ? (reset === 'dt' ? 'computer-reset.html' : 'computer-req-reset.html') : 'computer-lpass.html', req); break;
                case STATUS.authRequired: loadModal('computer-new-auth-req.html', req); break;
                case STATUS.justRequired: loadModal('computer-new-just-req.html', req); break;
                case STATUS.authPending:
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
    $(document).on('click', '#btn-reveal-bitlocker, #btn-reveal-e-bitlocker', function (e) {
        e.preventDefault();
        var $b = $(this), url = this.id === 'btn-reveal-bitlocker' ? 'getbitlockerkey.json' : 'getbitlockerkey_entra.json';
        postJSON(url, { c: $b.data('c'), d: $b.data('d') }, true).then(function (r) {
            if (!r.Result) { return; }
            var keys = r.Keys || r.RecoveryKeys || r.BitlockerKeys || r.Key || r.RecoveryKey;
            $('#cell-bitlocker').text($.isArray(keys) ? keys.map(function (k) { return typeof k === 'string' ? k : (k.Key || k.RecoveryKey || JSON.stringify(k)); }).join('\n') : (keys || r.Message || ''));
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
        loadModal('computer-search.html', {});
    });
    $(document).on('click', '#btn-cl-mannot, .btn-cl-mannot', function (e) {
        e.preventDefault();
        loadModal('manage-notification.html', { c: $('#ccid').val() });
    });
    $(document).on('click', '.btn-cl-runtask:not(.disabled)', function (e) {
        e.preventDefault();
        var $rows = selectedRows($(this).closest('.computer-list-container, main, body'));
        loadModal('computer-man-results.html', { type: this.id, c: $('#ccid').val(), computers: $rows.map(function () { return $(this).data('computer'); }).get() });
    });

    // ---------------------------------------------------------------- selectable and sortable tables

    function selectedRows($scope) {
        return $scope.find('table.selectable tbody tr').filter(function () {
            return $(this).hasClass('selected') || $(this).find('td input[type=checkbox]:checked').length > 0;
        });
    }

    function updateSelection($scope) {
        var any = $scope.find('table.selectable tbody input[type=checkbox]:checked, table.selectable tbody tr.selected').length > 0;
        $scope.find('.req-selected-computer, .req-selected-user').toggleClass('disabled', !any).prop('disabled', !any);
    }

    $(document).on('change', '.select-all', function () {
        var $t = $(this).closest('table');
        $t.find('tbody input[type=checkbox]:not(:disabled)').prop('checked', this.checked);
        $t.find('tbody tr').toggleClass('selected', this.checked);
        updateSelection($t.closest('.modal, main, .page-container, body'));
    });

    $(document).on('click', 'table.selectable tbody tr', function (e) {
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
        if ($src.length && !$src.is('.modal')) {
            e.preventDefault();
            loadInto($src, $src.data('src'), $.extend({}, $src.data('params'), params));
        } else if ($src.is('.modal')) {
            e.preventDefault();
            $src.modal('hide');
            loadModal($src.data('src'), $.extend({}, $src.data('params'), params));
        } else if ($a.closest('#computer-list').length && href.charAt(0) === '#') {
            e.preventDefault();
            loadInto($('#computer-list'), 'container-computers.html', $.extend({ c: $('#ccid').val() }, params));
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

    // The browse dialog opens the chosen container's computer list.
    $(document).on('click', '#ctv-submit', function (e) {
        e.preventDefault();
        var $a = $('#ctvm-tree a.focus, #ctvm-tree a.active').last();
        if ($a.length) { location.href = '/index.html?c=' + encodeURIComponent($a.data('id')); }
    });
    $(document).on('treeview:select', '#ctvm-tree', function () { $('#ctv-submit').click(); });

    // The permissions tree loads the users of the chosen container beside it.
    $(document).on('treeview:focus treeview:select', '.treeview-container .treeview', function (e, $a) {
        var $users = $('.user-container').first();
        if ($users.length) { loadInto($users, 'container-users.html', { c: $a.data('id') }); }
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
        'add-user-perm': { 'add-user-perm-userid': 'UserID', 'add-user-perm-isgroup': 'IsGroup' }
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
            if (it.GUID) { $form.find('input[type=hidden][name$="-computer"], input[type=hidden][name$="-guid"]').val(it.GUID); }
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
            loadInto($('#settings-ajax-container'), 'config-lapsdebug-scan.html', $(this).serializeArray());
            return;
        }
        if (!settingsTargets[source]) { return; }
        e.preventDefault();
        postJSON(settingsTargets[source], $(this).serializeArray());
    });

    $(document).on('click', '#ems-test-email', function (e) { e.preventDefault(); loadModal('s-smtp-test-email.html', {}); });
    $(document).on('click', '#ss-pass-cache-now', function (e) { e.preventDefault(); postJSON('trigger-password-cache.json', {}); });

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
                if ($i.data('maxdate')) { opts.maxDate = $i.data('maxdate'); }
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
