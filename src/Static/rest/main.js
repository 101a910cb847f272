// Shows the licence status and lists the REST connections with their endpoints.
(async () => {
    const api = '/obnonia.apiconnector.optimizely/api/v2/';
    const license = await (await fetch(api + 'License/Status')).json();
    document.getElementById('license').textContent = license.message;
    const connections = await (await fetch(api + 'ApiConfig/GetAll')).json();
    for (const connection of connections) {
        const endpoints = await (await fetch(api + 'RestEndpoint/GetAll?apiConfigId=' + connection.id)).json();
        const item = document.createElement('li');
        item.textContent = connection.name + ': ' + endpoints.map(e => e.method + ' ' + e.path).join(', ');
        document.getElementById('connections').appendChild(item);
    }
})();
