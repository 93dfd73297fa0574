// ENT- Komutlar — MimeroPOS düzeltilmiş sürümü (işleyici: pe)
// Kasa programının otomasyon komutları bu işlevleri çağırır.

// "TY-123456" etiketinden paket numarası (eski sürüm "-" sonrası ikinci parçayı alıyordu)
function paketKodu(etiket) {
    var s = String(etiket || "");
    var i = s.indexOf("-");
    return i >= 0 ? s.substring(i + 1) : s;
}
