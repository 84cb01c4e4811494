// The file tree of a build's artifact: $(el).inedobm_artifactfiletreebrowser({ ApplicationId,
// ReleaseNumber, BuildNumber, ArtifactName }) lists the artifact's top folder from
// /_h/artifact-file-tree ([{ text, id, hasChildren }]); a folder opens when clicked.
(function ($) {
    function load($target, args, path) {
        $target.text('Loading...');
        $.ajax({
            url: '/_h/artifact-file-tree', type: 'POST', dataType: 'json',
            data: { path: path || '', applicationId: args.ApplicationId, releaseNumber: args.ReleaseNumber || '', buildNumber: args.BuildNumber, artifactName: args.ArtifactName }
        }).done(function (items) {
            var $ul = $('<ul class="inedobm-filetree"></ul>');
            $.each(items || [], function (i, item) {
                var $li = $('<li></li>').addClass(item.hasChildren ? 'folder' : 'file');
                if (item.hasChildren) {
                    var $children = $('<div></div>');
                    $li.append($('<a href="#"></a>').text(item.text).on('click', function () {
                        if ($children.is(':empty')) load($children, args, item.id); else $children.toggle();
                        return false;
                    }), $children);
                } else {
                    $li.text(item.text);
                }
                $ul.append($li);
            });
            $target.empty().append($ul);
        }).fail(function (xhr) { $target.text(xhr.responseText || 'The artifact could not be read.'); });
    }
    $.fn.inedobm_artifactfiletreebrowser = function (args) {
        return this.each(function () { load($(this), args || {}, ''); });
    };
})(jQuery);
