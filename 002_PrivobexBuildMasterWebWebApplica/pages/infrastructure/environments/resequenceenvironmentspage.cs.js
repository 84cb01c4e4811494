// ResequenceEnvironmentsPage: the environment tree, where each environment can be moved up or down
// among its siblings, under the environment above it, or out to its parent's level. The order and
// parents are kept, depth first, as JSON [{ id, parentId }] in a hidden form field named
// args.HiddenFieldId, which the Save button posts.
var ResequenceEnvironmentsPage = {
    Init: function (args) {
        function Node(data, parent) {
            var self = this;
            self.id = data.id;
            self.name = data.name;
            self.parent = parent;
            self.children = ko.observableArray([]);
            self.children($.map(data.children || [], function (c) { return new Node(c, self); }));
        }
        var root = new Node(args.Data || { id: null, children: [] }, null);
        var $field = $('<input type="hidden" />').attr('name', args.HiddenFieldId).attr('id', args.HiddenFieldId);
        $('#__pageForm').append($field);
        function save() {
            var list = [];
            (function walk(node) {
                $.each(node.children(), function (i, c) { list.push({ id: c.id, parentId: node.id }); walk(c); });
            })(root);
            $field.val(JSON.stringify(list));
        }
        function move(node, delta) {
            var siblings = node.parent.children, i = siblings.indexOf(node), j = i + delta;
            if (j < 0 || j >= siblings().length) return;
            siblings.splice(i, 1);
            siblings.splice(j, 0, node);
            save();
        }
        var vm = {
            root: root,
            up: function (node) { move(node, -1); },
            down: function (node) { move(node, 1); },
            indent: function (node) {
                var siblings = node.parent.children, i = siblings.indexOf(node);
                if (i <= 0) return;
                var newParent = siblings()[i - 1];
                siblings.remove(node);
                node.parent = newParent;
                newParent.children.push(node);
                save();
            },
            outdent: function (node) {
                var parent = node.parent;
                if (!parent || !parent.parent) return;
                parent.children.remove(node);
                var grand = parent.parent.children;
                grand.splice(grand.indexOf(parent) + 1, 0, node);
                node.parent = parent.parent;
                save();
            }
        };
        ko.applyBindings(vm, document.getElementById('resequence-environments'));
        save();
    }
};
