// Like links of ValviRioRollup (showlikes=1): each link LikeButton<n> likes an item through the REST
// reputation call of its web and shows the new count in LikeCount<n>.
function AELikePage(n, webUrl, listId, itemId) {
    var request = new XMLHttpRequest();
    request.open('POST', webUrl + "/_api/Microsoft.Office.Server.ReputationModel.Reputation.SetLike(listID=@a1,itemID=@a2,like=@a3)"
        + "?@a1='" + encodeURIComponent(listId) + "'&@a2='" + itemId + "'&@a3=true");
    request.setRequestHeader('Accept', 'application/json;odata=verbose');
    request.onload = function () {
        if (request.status != 200) return;
        document.getElementById('LikeCount' + n).innerHTML = JSON.parse(request.responseText).d.SetLike + ' ';
        document.getElementById('LikeButton' + n).innerHTML = 'Liked';
    };
    request.send();
    return false;
}

// The links are written empty: give them their text.
document.addEventListener('DOMContentLoaded', function () {
    var links = document.querySelectorAll('a.LikeButton');
    for (var i = 0; i < links.length; i++) if (links[i].innerHTML == '') links[i].innerHTML = 'Like';
});
