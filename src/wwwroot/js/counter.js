// The Counter test page's module: shows an image file's bytes in an <img>.
export function setImage(id, bytes) {
    document.getElementById(id).src = URL.createObjectURL(new Blob([bytes]));
}
