// ENT- Komutlar — MimeroPOS düzeltilmiş sürümü (işleyici: pe)
// Kasa programının otomasyon komutları bu işlevleri çağırır.

// "TY-123456" / "YS-123" / "MG-45" etiketinden platform kısa adı
function platform(etiket) {
    var p = String(etiket || "").split("-");
    return p.length > 1 ? p[0] : "";
}

// "TY-123456" etiketinden paket numarası (eski sürüm "-" sonrası ikinci parçayı alıyordu)
function paketKodu(etiket) {
    var s = String(etiket || "");
    var i = s.indexOf("-");
    return i >= 0 ? s.substring(i + 1) : s;
}

// Telefonu 0xxx xxx xx xx biçimine getirir
function telefon(t) {
    var d = String(t || "").replace(/[^0-9]/g, "");
    if (d.length == 12 && d.substring(0, 2) == "90") d = d.substring(2);
    if (d.length == 11 && d.charAt(0) == "0") d = d.substring(1);
    if (d.length != 10) return String(t || "");
    return "0" + d.substring(0, 3) + " " + d.substring(3, 6) + " " + d.substring(6, 8) + " " + d.substring(8, 10);
}

// Tutarı iki haneli, virgüllü yazar
function tutar(x) {
    var n = Math.round((parseFloat(x) || 0) * 100) / 100;
    return n.toFixed(2).replace(".", ",");
}
