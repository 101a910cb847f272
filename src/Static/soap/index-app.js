// Lists the add-on's connections from the older API routes.
(async () => {
    const app = document.getElementById('soap-app');
    const response = await fetch('/obnonia.apiconnector.optimizely/api/apiconfig/GetAll');
    const connections = await response.json();
    app.innerHTML = '<h2>Connections</h2><ul></ul>';
    for (const connection of connections) {
        const item = document.createElement('li');
        item.textContent = `${connection.name} (${connection.apiType}) ${connection.url ?? ''}`;
        app.querySelector('ul').appendChild(item);
    }
})();
