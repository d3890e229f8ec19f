// Stand-in for the jQuery charCounter plugin, which no registry serves: written from the web part's one call.
// Shows the characters left in an element made from settings.container, and keeps the text to max characters.
(function ($) {
    $.fn.charCounter = function (max, settings) {
        return this.each(function () {
            var box = $(this), counter = $(settings.container).addClass(settings.classname).insertAfter(box);
            function count() {
                if (box.val().length > max)
                    box.val(box.val().substring(0, max));
                counter.text(settings.format.replace("%1", max - box.val().length));
            }
            box.on("input keyup change", function () { setTimeout(count, settings.delay); });
            count();
        });
    };
})(jQuery);
