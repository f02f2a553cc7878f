// Shared with the program, which reads the two constants below (their values are JSON once the
// earlier constant's name is replaced by its value), and the script of the web page.
const IDENTIFIER_STYLE = "identifikator";

const SYNC_POINTS_PROPERTIES = {
    "hranice vět": { "number": 1, "class": IDENTIFIER_STYLE },
    "foliace": { "number": 2, "class": "foliace" },
    "kniha": { "number": 3, "class": "bible_zkratka_knihy" },
    "kapitola": { "number": 4, "class": "bible_cislo_kapitoly" },
    "verš": { "number": 5, "class": "bible_cislo_verse" },
    "hyperlemma": { "number": 6, "class": "hyperlemma" }
};

// Each column fetches its HTML. A click on a common point (an element whose class the clicked
// version shares with the master) scrolls every other column that shares it, so that its matching
// point stands level with the clicked one. The master's identifiers read "Name:N" and match "N" in
// that version's column; other classes match the same occurrence of the same text.
document.addEventListener("DOMContentLoaded", function () {
    const columns = Array.from(document.querySelectorAll(".column"));
    const master = columns[0];
    const classesOf = column => column.dataset.classes.split(" ").filter(c => c);
    const elementsOf = (column, cls) => Array.from(column.querySelectorAll(".content ." + cls));

    function sameText(from, element, cls, to) {
        const text = element.textContent;
        const index = elementsOf(from, cls).filter(e => e.textContent === text).indexOf(element);
        return elementsOf(to, cls).filter(e => e.textContent === text)[index];
    }

    // The master's identifier that stands for a secondary's identifier, and back; from another
    // version's identifier in the master, the next one of the wanted version is taken.
    function identifier(from, element, to) {
        if (to === master) {
            return elementsOf(master, IDENTIFIER_STYLE).find(e => e.textContent === from.dataset.name + ":" + element.textContent);
        }
        const prefix = to.dataset.name + ":";
        const own = elementsOf(master, IDENTIFIER_STYLE).find(e => e.textContent.startsWith(prefix) &&
            (e === element || (element.compareDocumentPosition(e) & Node.DOCUMENT_POSITION_FOLLOWING)));
        return own && elementsOf(to, IDENTIFIER_STYLE).find(e => e.textContent === own.textContent.substring(prefix.length));
    }

    function match(from, element, cls, to) {
        if (cls !== IDENTIFIER_STYLE) {
            return sameText(from, element, cls, to);
        }
        if (from !== master && to !== master) {
            const inMaster = identifier(from, element, master);
            return inMaster && identifier(master, inMaster, to);
        }
        return identifier(from, element, to);
    }

    function clicked(column, target) {
        const classes = classesOf(column);
        for (let element = target; element && element !== column; element = element.parentElement) {
            const cls = classes.find(c => element.classList.contains(c));
            if (cls) {
                return { element: element, cls: cls };
            }
        }
        return null;
    }

    columns.forEach(function (column) {
        fetch(column.dataset.src)
            .then(response => response.text())
            .then(html => { column.querySelector(".content").innerHTML = html; });
        column.addEventListener("click", function (event) {
            const point = clicked(column, event.target);
            if (!point) {
                return;
            }
            columns.filter(other => other !== column && classesOf(other).includes(point.cls)).forEach(function (other) {
                const target = match(column, point.element, point.cls, other);
                if (target) {
                    other.scrollTop += target.getBoundingClientRect().top - point.element.getBoundingClientRect().top;
                }
            });
        });
    });
});
