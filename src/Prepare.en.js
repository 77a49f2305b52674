// Converter evaluates this through Runtime.evaluate: an expression whose value is a Promise.
(function () {
    // Reading offsetHeight lays the page out, so every font that the text uses starts loading
    // before the wait.
    void document.body.offsetHeight;
    return document.fonts.ready.then(function (fonts) {
        fonts.forEach(function (face) {
            if (face.status === 'error') throw new Error('Font ' + face.family + ' failed to load.');
        });
        // The characters that the text will draw: the non-whitespace characters of the text elements.
        var count = 0;
        document.querySelectorAll('svg text').forEach(function (text) { count += text.textContent.replace(/\s/g, '').length; });
        return count;
    });
})()
